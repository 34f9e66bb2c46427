/*
 * Builds a feedback or bug report and posts it to a Server's feedback script. SendFeedback checks
 * its arguments first. When an exception is given, it writes a one-line bug header and gets a bug
 * report from GetBugReport. All values go into a dictionary under the ScriptKey names.
 * ScriptUtils.EncodeRequest turns that dictionary into request XML, which is sent with
 * IOUtils.GetWebResponse, and the reply is passed to ScriptUtils.ParseResponse.
 */
namespace ComponentOwl.Core.Services.Feedback {
    using System;
    using System.Collections.Generic;
    using System.Text;

    using ComponentOwl.Core.Services;
    using ComponentOwl.Core.Services.Activation;

    /// <summary>
    /// Sending feedback via the Internet.
    /// </summary>
    public sealed class FeedbackService {
        #region Constants
        private const string ScriptKeyEMail = "email";
        private const string ScriptKeyMessage = "message";
        private const string ScriptKeyBugHeader = "bug_header";
        private const string ScriptKeyBugReport = "bug_report";
        private const string ScriptKeySerialNumber = "serial_number";
        private const string ScriptKeyProduct = "product";
        private const string ScriptKeyProductName = "product_name";
        private const string ScriptKeyEdition = "edition";
        private const string ScriptKeyVersion = "version";
        private const string ScriptKeyTimestamp = "timestamp";
        private const string ScriptKeyOsVersion = "info_os_version";
        #endregion

        #region Methods
        /// <summary>
        /// Sending feedback via the Internet.
        /// </summary>
        /// <returns><c>true</c> if the feedback is sent; otherwise, <c>false</c>.</returns>
        public static bool SendFeedback(Server server, string serialNumber, string product, string productName, string edition,
            Version version, string eMail, string feedbackMessage, Exception exception, bool fatalError) {
            Checks.CheckNotNull(server, "server");
            // A serial number is optional: null or empty skips the check and is sent as an empty
            // string, while any other value must pass ProductLicense.IsValidSerialNumber.
            if (!String.IsNullOrEmpty(serialNumber)) {
                Checks.CheckTrue(ProductLicense.IsValidSerialNumber(serialNumber), "Neplatné registraèní èíslo.");
            }
            Checks.CheckTrue(ProductLicense.IsValidProduct(product), "product");
            Checks.CheckString(productName, "productName");
            Checks.CheckString(edition, "edition");
            Checks.CheckNotNull(version, "version");
            Checks.CheckNotNull(eMail, "eMail");
            // eMail may be empty but not null, and only a non-empty address is checked for e-mail
            // format.
            if (eMail.Length != 0) {
                Checks.CheckEMail(eMail, "eMail");
            }
            Checks.CheckNotNull(feedbackMessage, "feedbackMessage");
            string bugHeader, bugReport;
            // Without an exception both bug fields are sent as empty strings, and fatalError is
            // then ignored.
            if (exception != null) {
                var sb = new StringBuilder();
                if (fatalError) {
                    sb.Append("Program se kvùli vážným chybám (fatal error) ukonèil.");
                }
                // version.ToString(4) needs all four version components, so a Version built from
                // two or three parts throws ArgumentException here and again for the version key.
                sb.AppendFormat("Chyba v programu {0}, edice {1} (verze {2}).", productName, edition, version.ToString(4));
                // The header names the failing member when reflection knows it: for an
                // InvalidOperationException thrown in Save of class Store it continues
                // "Store.Save: InvalidOperationException: " and then the quoted exception message,
                // and with no TargetSite it gets "InvalidOperationException." instead.
                if (exception.TargetSite != null) {
                    if (exception.TargetSite.DeclaringType != null) {
                        sb.AppendFormat("{0}.", exception.TargetSite.DeclaringType.Name);
                        sb.AppendFormat("{0}: ", exception.TargetSite.Name);
                        sb.AppendFormat("{0}: ", exception.GetType().Name);
                    } else {
                        sb.AppendFormat("{0}.", exception.TargetSite.Name);
                        sb.AppendFormat("{0}: ", exception.GetType().Name);
                    }
                } else {
                    sb.AppendFormat("{0}.", exception.GetType().Name);
                }
                if (feedbackMessage.Length != 0) {
                    sb.Append(" Zpráva od uživatele:");
                }
                sb.AppendFormat(" \"{0}\"", exception.Message);
                bugHeader = sb.ToString();
                bugReport = GetBugReport(exception);
            } else {
                bugHeader = String.Empty;
                bugReport = String.Empty;
            }
            var request = new Dictionary<string, string>();
            request.Add(ScriptKeyEMail, eMail);
            request.Add(ScriptKeyMessage, feedbackMessage);
            request.Add(ScriptKeyBugHeader, bugHeader);
            request.Add(ScriptKeyBugReport, bugReport);
            request.Add(ScriptKeySerialNumber, serialNumber ?? String.Empty);
            request.Add(ScriptKeyProduct, product);
            request.Add(ScriptKeyProductName, productName);
            request.Add(ScriptKeyEdition, edition);
            request.Add(ScriptKeyVersion, version.ToString(4));
            request.Add(ScriptKeyTimestamp, Convert.ToString(Conversions.DateTimeToTimestamp(DateTime.Now)));
            request.Add(ScriptKeyOsVersion, Environment.OSVersion.VersionString);
            string responseXml;
            // A false result from IOUtils.GetWebResponse is returned as false rather than thrown.
            if (!IOUtils.GetWebResponse(server.HostName, server.GetScriptPath(Server.ScriptFeedback), ScriptUtils.EncodeRequest(request), server.Credentials, out responseXml)) {
                return false;
            }
            int scriptResultCode;
            string scriptResultMessage;
            Dictionary<string, string> response;
            // ParseResponse throws ScriptException for malformed XML, a missing response element
            // or a defined non-Ok result code, so an error reported by the server surfaces as an
            // exception, not as false.
            ScriptUtils.ParseResponse(responseXml, out scriptResultCode, out scriptResultMessage, out response);
            return true;
        }

        /// <summary>
        /// Generates the bug report string.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public static string GetBugReport(Exception exception) {
            // Throws for a null exception. The report is the message, a newline, then the stack
            // trace, which is null for an exception that was never thrown and so formats as empty.
            Checks.CheckNotNull(exception, "exception");
            return String.Format("{0}{1}{2}", exception.Message, Environment.NewLine, exception.StackTrace);
        }
        #endregion
    }
}
