/*
 * Builds the file locations and the activation server that App uses. Settings live per user under
 * the application-data folder, while the license lives under the machine-wide common
 * application-data folder. Both sit in a subfolder with the same name.
 */
using System;
using System.IO;
using System.Reflection;

using ComponentOwl.Core.Services;

using CalneDor.Panosphere;

internal static class AppPaths
{
	public const string ProductNameLower = "panosphere";
	public const string ProductName = "Panosphere";

	/// <summary>
	/// Built once, when the class is first used, from five resource strings.
	/// </summary>
	public static readonly Server ActivationServer = new Server(
		ResourceStringLoader.LookupString(12688),
		ResourceStringLoader.LookupString(12781),
		ResourceStringLoader.LookupString(12785),
		ResourceStringLoader.LookupString(12749),
		ResourceStringLoader.LookupString(12758));

	public static Version AssemblyVersion
	{
		// Reads the version of the assembly that holds App. TryActivate passes only its Major
		// part, while ReportFault sends the full version.
		get { return Assembly.GetAssembly(typeof(App)).GetName().Version; }
	}

	public static void GetUserPaths(out string directory, out string settingsPath)
	{
		directory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + ResourceStringLoader.LookupString(12716);
		settingsPath = directory + Path.DirectorySeparatorChar + ResourceStringLoader.LookupString(12724);
	}

	public static void GetSharedPaths(out string directory, out string licensePath)
	{
		directory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + ResourceStringLoader.LookupString(12716);
		licensePath = directory + Path.DirectorySeparatorChar + ResourceStringLoader.LookupString(12673);
	}
}
