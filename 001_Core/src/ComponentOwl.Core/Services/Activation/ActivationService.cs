namespace ComponentOwl.Core.Services.Activation {
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Activation of a product with a serial number at the vendor's server.
    /// </summary>
    /// <remarks>
    /// This build holds no key to verify a licence with: <see cref="ValidateLicense"/> accepts no licence and
    /// <see cref="ActivateProduct"/> never grants one, so the product stays unlicensed.
    /// </remarks>
    public static class ActivationService {
        #region Constants
        /// <summary>
        /// Field names of the request sent to the activation script.
        /// </summary>
        private const string ScriptKeySerialNumber = "serial_number";
        private const string ScriptKeyProduct = "product";
        private const string ScriptKeyVersion = "version";
        private const string ScriptKeyRegistrationKey = "registration_key";
        #endregion

        #region Public properties
        /// <summary>
        /// Gets the licence of the product, or <c>null</c> while it is unlicensed.
        /// </summary>
        public static ProductLicense License {
            // Always null: no licence is ever granted.
            get { return null; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Gets the key that identifies this computer to the activation server.
        /// </summary>
        public static string GetRegistrationKey() {
            // The machine name's hash as 16 upper-case hex digits, zero-padded. The same machine
            // name always gives the same key.
            return StringUtils.ComputeUnsignedNumericHash(Environment.MachineName).ToString("X16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks a licence read from a file.
        /// </summary>
        /// <exception cref="ActivationException">Always: no licence can be verified without the vendor's key.</exception>
        public static void ValidateLicense(ProductLicense license) {
            Checks.CheckNotNull(license, "license");
            throw new ActivationException("The licence cannot be verified.");
        }

        /// <summary>
        /// Sends an activation request to the server's activation script.
        /// </summary>
        /// <returns><c>false</c> if the server cannot be reached; otherwise <c>true</c>, with the server's refusal in
        /// <paramref name="result"/>: no answer grants a licence without the vendor's key.</returns>
        public static bool ActivateProduct(Server server, string serialNumber, string product, int majorVersion,
            string registrationKey, string userName, string eMail, out ActivationResult result) {
            Checks.CheckNotNull(server, "server");
            // Inputs are checked before any request, so bad input throws ArgumentException and
            // nothing is sent.
            Checks.CheckTrue(ProductLicense.IsValidSerialNumber(serialNumber), "serialNumber");
            Checks.CheckTrue(ProductLicense.IsValidProduct(product), "product");
            // Version 0 is allowed.
            Checks.CheckTrue(majorVersion >= 0, "majorVersion");
            Checks.CheckString(registrationKey, "registrationKey");
            // Stays InvalidSerialNumber when the response parses, and also when the server cannot
            // be reached.
            result = ActivationResult.InvalidSerialNumber;
            var request = new Dictionary<string, string>();
            request.Add(ScriptKeySerialNumber, serialNumber);
            request.Add(ScriptKeyProduct, product);
            // The invariant culture formats the version the same on every thread culture.
            request.Add(ScriptKeyVersion, majorVersion.ToString(CultureInfo.InvariantCulture));
            request.Add(ScriptKeyRegistrationKey, registrationKey);
            string responseXml;
            if (!IOUtils.GetWebResponse(server.HostName, server.GetScriptPath(Server.ScriptActivate), ScriptUtils.EncodeRequest(request), server.Credentials, out responseXml)) {
                return false;
            }
            try {
                int scriptResultCode;
                string scriptResultMessage;
                Dictionary<string, string> response;
                // Parsing only decides whether result becomes ServerError.
                ScriptUtils.ParseResponse(responseXml, out scriptResultCode, out scriptResultMessage, out response);
            } catch (ScriptException) {
                result = ActivationResult.ServerError;
            } catch (ArgumentException) {
                result = ActivationResult.ServerError;
            }
            // True means the server answered, not that activation succeeded.
            return true;
        }
        #endregion
    }
}
