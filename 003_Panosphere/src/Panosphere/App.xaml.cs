/*
 * Holds the application-wide settings, localization and license state, and drives startup and
 * shutdown. On startup it loads the per-user settings file and validates the shared license file
 * before the startup window is chosen. On exit it writes the settings back and saves a license
 * file when a license is held but no file exists on disk. TryActivate and ReportFault wrap the
 * activation and feedback services with the server and version taken from AppPaths.
 */
using System;
using System.IO;
using System.Windows;

using ComponentOwl.Core.Languages;
using ComponentOwl.Core.Services.Activation;
using ComponentOwl.Core.Services.Feedback;
using ComponentOwl.Core.Settings;

namespace CalneDor.Panosphere
{
	public partial class App : Application
	{
		/// <summary>
		/// Created when the type loads, so Config is usable even when no settings file exists;
		/// OnStartup fills it from disk when it can.
		/// </summary>
		private static XmlSettings _config = new XmlSettings();
		private static Language _localization = new Language();

		public App()
		{
		}

		internal static XmlSettings Config
		{
			get { return _config; }
		}

		internal static bool IsUnlicensed
		{
			// Read live from ActivationService on each call rather than cached here.
			get { return ActivationService.License == null; }
		}

		internal static Language Localization
		{
			get { return _localization; }
		}

		internal static bool TryActivate(string serialNumber, out ActivationResult result)
		{
			return ActivationService.ActivateProduct(
				AppPaths.ActivationServer,
				serialNumber,
				ResourceStringLoader.LookupString(12654),
				AppPaths.AssemblyVersion.Major,
				ActivationService.GetRegistrationKey(),
				string.Empty,
				string.Empty,
				out result);
		}

		internal static bool ReportFault(string message, Exception exception = null, bool isCrash = false)
		{
			// The serial number goes with the report only when a license is present; otherwise a
			// resource string is sent in its place, and the fifth argument also switches on the
			// license state.
			return FeedbackService.SendFeedback(
				AppPaths.ActivationServer,
				ActivationService.License != null ? ActivationService.License.SerialNumber : ResourceStringLoader.LookupString(12645),
				ResourceStringLoader.LookupString(12654),
				ResourceStringLoader.LookupString(12671),
				ActivationService.License != null ? ResourceStringLoader.LookupString(12620) : ResourceStringLoader.LookupString(12618),
				AppPaths.AssemblyVersion,
				"",
				message,
				exception,
				isCrash);
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			string settingsDirectory;
			string settingsPath;
			AppPaths.GetUserPaths(out settingsDirectory, out settingsPath);

			if (File.Exists(settingsPath))
				_config.Load(settingsPath);

			string licenseDirectory;
			string licensePath;
			AppPaths.GetSharedPaths(out licenseDirectory, out licensePath);

			if (File.Exists(licensePath))
			{
				try
				{
					ActivationService.ValidateLicense(ProductLicense.FromFile(licensePath));
				}
				catch (ActivationException)
				{
					// A license file that fails validation is deleted, so it is not read again on
					// the next start.
					File.Delete(licensePath);
				}
			}

			// The startup window is set here, after the settings and license have been read.
			StartupUri = new Uri(ResourceStringLoader.LookupString(12609), UriKind.Relative);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			base.OnExit(e);

			string settingsDirectory;
			string settingsPath;
			AppPaths.GetUserPaths(out settingsDirectory, out settingsPath);

			if (!Directory.Exists(settingsDirectory))
				Directory.CreateDirectory(settingsDirectory);

			_config.Save(settingsPath);

			string licenseDirectory;
			string licensePath;
			AppPaths.GetSharedPaths(out licenseDirectory, out licensePath);

			// An existing license file is never overwritten. A file is written only when a license
			// is held and the file is missing, and the shared directory is created first if
			// needed.
			if (ActivationService.License != null && !File.Exists(licensePath))
			{
				if (!Directory.Exists(licenseDirectory))
					Directory.CreateDirectory(licenseDirectory);

				ActivationService.License.Save(licensePath);
			}
		}
	}
}
