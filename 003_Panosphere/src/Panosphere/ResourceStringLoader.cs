/*
 * Maps fixed integer ids to interface texts, file names and server strings through one switch. Any
 * id it does not list throws ArgumentOutOfRangeException.
 */
namespace CalneDor.Panosphere
{
	/// <summary>
	/// The strings of Panosphere by numeric id: texts, file names and the server it talks to.
	/// </summary>
	internal static class ResourceStringLoader
	{
		/// <summary>
		/// Ids are sparse. A new string needs a new case with an unused id, and a repeated case
		/// label would not compile.
		/// </summary>
		public static string LookupString(int id)
		{
			switch (id)
			{
				case 12294: return "Panosphere has been activated. Thank you!";
				case 12322: return "value";
				case 12344: return "job";
				case 12348: return "Activating, please wait...";
				// Texts holding {0} are format strings. Shown without string.Format, their braces
				// stay visible.
				case 12400: return "The serial number is not valid.{0}Please check it.";
				case 12432: return "This serial number is blocked.{0}Please contact support.";
				case 12609: return "src/MainWindow.xaml";
				case 12618: return "Free";
				case 12620: return "Pro";
				case 12645: return "";
				case 12654: return "panosphere";
				case 12671: return "Panosphere";
				// File names come back bare, with no folder, so the caller decides where they
				// live.
				case 12673: return "License.xml";
				case 12688: return "Panosphere activation server";
				case 12716: return "Panosphere";
				case 12724: return "Settings.xml";
				case 12749: return "";
				case 12758: return "/services/";
				case 12781: return "activation.panorama-tools.example";
				case 12785: return "";
				case 12819: return "Could not reach the activation server.";
				case 12863: return "Unexpected activation result: {0}.";
				case 12877: return "http://www.panorama-tools.example/buy";
				case 12918: return "Panosphere Activation";
				case 13075: return "The activation limit of this serial number is reached.{0}Please contact support.";
				case 13233: return "The activation server reported an error.{0}Please try again later.";
				// The leading space is part of the text, so it can be appended directly after a
				// number.
				case 13368: return " px";
				case 13405: return "All supported pictures";
				case 13571: return "FeedbackDialog";
				case 13586: return "Feedback";
				case 13627: return "Thank you! Your feedback has been sent.";
				case 13675: return "Sending failed.{0}Try again?";
				// An unknown id fails at once instead of yielding some default text, so a missing
				// mapping shows up at its first lookup.
				default: throw new System.ArgumentOutOfRangeException("id", id, "No string has this id.");
			}
		}
	}
}
