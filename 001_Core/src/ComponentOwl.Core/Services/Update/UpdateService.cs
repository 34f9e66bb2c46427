/*
 * Decides whether to ask the server for a newer product version and, if it asks, compares the
 * answer with the installed version. CheckUpdate first checks that both times are UTC and that the
 * installed version has four fields, each in 0..255. It then applies the quiet-mode skip rules,
 * posts the product name to the check_update script and reads the version and download_url
 * elements from the reply. PackVersion flattens both versions into one unsigned number, so a
 * single integer comparison chooses Available, NotAvailable or an UpdateException.
 */
namespace ComponentOwl.Core.Services.Update {
    using System;
    using System.Collections.Generic;

    using ComponentOwl.Core.Services;

    /// <summary>
    /// Checking for updates via the Internet.
    /// </summary>
    public sealed class UpdateService {
        /// <summary>
        /// Gets the minimum <see cref="DateTime"/> for this service (in the Coordinated Universal Time).
        /// </summary>
        /// <remarks>Unfortunately, we currently cannot use <see cref="DateTime.MinValue"/>.</remarks>
        public static readonly DateTime MinimumDateTime = new DateTime(2009, 1, 1).ToUniversalTime();

        #region Constants
        private const string ScriptKeyProduct = "product";
        private const string ScriptKeyVersion = "version";
        private const string ScriptKeyDownloadUrl = "download_url";
        /// <summary>
        /// Each version field must fit in one byte so that PackVersion can place the four fields
        /// side by side without overlap.
        /// </summary>
        private const int MaximumVersionFieldValue = 0xFF;
        private const long Base256 = 0x100L;
        #endregion

        #region Methods
        /// <summary>
        /// Checks the update.
        /// </summary>
        /// <returns>The result of the update check.</returns>
        public static UpdateCheckResult CheckUpdate(Server server, DateTime dateTimeCurrent, DateTime dateTimeLastUpdateCheck,
            UpdateCheckPeriod updatePeriod, string product, Version versionInstalled, bool firstRun, bool quiet, out Version versionNew,
            out string downloadUrl) {

            Checks.CheckNotNull(server, "server");
            // Both times must be UTC and no earlier than MinimumDateTime, so their difference
            // below is taken on one clock.
            Checks.CheckEqual(dateTimeCurrent.Kind, DateTimeKind.Utc, "dateTimeCurrent.Kind", "Must be UTC.");
            Checks.CheckTrue(dateTimeCurrent.Ticks >= MinimumDateTime.Ticks, "dateTimeCurrent.Ticks");
            Checks.CheckEqual(dateTimeLastUpdateCheck.Kind, DateTimeKind.Utc, "dateTimeLastUpdateCheck.Kind", "Must be UTC.");
            Checks.CheckTrue(dateTimeLastUpdateCheck.Ticks >= MinimumDateTime.Ticks, "dateTimeLastUpdateCheck.Ticks");
            Checks.CheckTrue(ComponentOwl.Core.Services.Activation.ProductLicense.IsValidProduct(product), "product");
            Checks.CheckNotNull(versionInstalled, "versionInstalled");
            // Build and Revision are -1 when a Version was made from fewer than four parts, so
            // such a version fails these bounds checks.
            Checks.CheckBounds(versionInstalled.Major, 0, MaximumVersionFieldValue, "versionInstalled.Major");
            Checks.CheckBounds(versionInstalled.Minor, 0, MaximumVersionFieldValue, "versionInstalled.Minor");
            Checks.CheckBounds(versionInstalled.Build, 0, MaximumVersionFieldValue, "versionInstalled.Build");
            Checks.CheckBounds(versionInstalled.Revision, 0, MaximumVersionFieldValue, "versionInstalled.Revision");
            // In quiet mode the check is skipped on first run and when the period is Never.
            // Without quiet, these rules and the elapsed-time test are bypassed, so an explicit
            // check always reaches the server.
            if (firstRun && quiet) {
                versionNew = null;
                downloadUrl = null;
                return UpdateCheckResult.Skipped;
            }
            if (updatePeriod == UpdateCheckPeriod.Never && quiet) {
                versionNew = null;
                downloadUrl = null;
                return UpdateCheckResult.Skipped;
            }
            var period = dateTimeCurrent.Subtract(dateTimeLastUpdateCheck);
            // Quiet periodic checks go ahead only when strictly more days than the period have
            // passed. With EveryWeek, 7.5 days since the last check proceeds and exactly 7 days is
            // skipped. A last check later than the current time gives a negative span and is also
            // skipped.
            if (quiet && updatePeriod != UpdateCheckPeriod.EveryStart) {
                if (!((updatePeriod == UpdateCheckPeriod.EveryDay && period.TotalDays > 1)
                            || (updatePeriod == UpdateCheckPeriod.EveryWeek && period.TotalDays > 7)
                            || (updatePeriod == UpdateCheckPeriod.EveryMonth && period.TotalDays > 30)
                            || (updatePeriod == UpdateCheckPeriod.EveryYear && period.TotalDays > 365))) {
                    versionNew = null;
                    downloadUrl = null;
                    return UpdateCheckResult.Skipped;
                }
            }
            var request = new Dictionary<string, string>(1);
            request.Add(ScriptKeyProduct, product);
            string responseXml;
            // A failed web request is reported as Skipped with null outputs, not as an error.
            if (!IOUtils.GetWebResponse(server.HostName, server.GetScriptPath(Server.ScriptCheckUpdate), ScriptUtils.EncodeRequest(request), server.Credentials, out responseXml)) {
                versionNew = null;
                downloadUrl = null;
                return UpdateCheckResult.Skipped;
            }
            int scriptResultCode;
            string scriptResultMessage;
            Dictionary<string, string> response;
            // ParseResponse throws ScriptException for a malformed reply or a non-Ok result code,
            // and both required elements are then checked here.
            ScriptUtils.ParseResponse(responseXml, out scriptResultCode, out scriptResultMessage, out response);
            if (!response.ContainsKey(ScriptKeyVersion)) {
                throw new UpdateException(String.Format(ScriptResources.ResponseElementDoesNotExist, ScriptKeyVersion));
            }
            if (!response.ContainsKey(ScriptKeyDownloadUrl)) {
                throw new UpdateException(String.Format(ScriptResources.ResponseElementDoesNotExist, ScriptKeyDownloadUrl));
            }
            var stringVersionNew = response[ScriptKeyVersion];
            // The version text must be exactly four dot-separated integers, each 0..255. The
            // explicit throws are caught below and rethrown as UpdateException with the same
            // message, so callers see a single exception type for a bad reply.
            try {
                if (String.IsNullOrEmpty(stringVersionNew)) {
                    throw new ArgumentException(String.Format(ScriptResources.ResponseElementValueIsInvalid, ScriptKeyVersion));
                }
                var versionParts = stringVersionNew.Split('.');
                if (versionParts.Length != 4) {
                    throw new ArgumentException(String.Format(ScriptResources.VersionFourPartsExpected, versionParts.Length));
                }
                int newMajor;
                if (!Int32.TryParse(versionParts[0], out newMajor) || newMajor < 0 || newMajor > MaximumVersionFieldValue) {
                    throw new FormatException(String.Format(ScriptResources.VersionMajorInvalid, versionParts[0]));
                }
                int newMinor;
                if (!Int32.TryParse(versionParts[1], out newMinor) || newMinor < 0 || newMinor > MaximumVersionFieldValue) {
                    throw new FormatException(String.Format(ScriptResources.VersionMinorInvalid, versionParts[1]));
                }
                int newBuild;
                if (!Int32.TryParse(versionParts[2], out newBuild) || newBuild < 0 || newBuild > MaximumVersionFieldValue) {
                    throw new FormatException(String.Format(ScriptResources.VersionBuildInvalid, versionParts[2]));
                }
                int newRevision;
                if (!Int32.TryParse(versionParts[3], out newRevision) || newRevision < 0 || newRevision > MaximumVersionFieldValue) {
                    throw new FormatException(String.Format(ScriptResources.VersionRevisionInvalid, versionParts[3]));
                }
                versionNew = new Version(newMajor, newMinor, newBuild, newRevision);
            } catch (ArgumentException exception) {
                throw new UpdateException(exception.Message, exception);
            } catch (FormatException exception) {
                throw new UpdateException(exception.Message, exception);
            } catch (OverflowException exception) {
                throw new UpdateException(exception.Message, exception);
            }
            // A server version older than the installed one is an error. Equal packed values give
            // NotAvailable and a larger one gives Available, and downloadUrl is returned in both
            // cases.
            uint newFlattened = PackVersion(versionNew), installedFlattened = PackVersion(versionInstalled);
            if (newFlattened < installedFlattened) {
                throw new UpdateException(ScriptResources.ServerAndLocalVersionMismatch);
            }
            downloadUrl = response[ScriptKeyDownloadUrl];
            return newFlattened > installedFlattened ? UpdateCheckResult.Available : UpdateCheckResult.NotAvailable;
        }

        private static uint PackVersion(Version version) {
            return (uint)(version.Major * Base256 * Base256 * Base256 + version.Minor * Base256 * Base256 + version.Build * Base256 + version.Revision);
        }
        #endregion
    }
}
