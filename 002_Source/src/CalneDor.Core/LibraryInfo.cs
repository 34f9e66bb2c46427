/*
 * Keeps, in one internal static class, a hexadecimal public-key string for the entry assembly and
 * a parameterless check method for that assembly, with no other state.
 */
namespace CalneDor.Core
{
	internal static class LibraryInfo
	{
		private const string EntryAssemblyPublicKey = "00240000048000009400000006020000002400005253413100040000010001006586" +
			"c14a8dded0646af90f273eb7acbfc57bdcdd7227bfd0372c557c858fd5283fb7dd258cc0c541" +
			"f3af8c5bf2fade48595436509c71c45653d8109421cbc41d8812e675347aed185cbad5a44775" +
			"e8a07f3b7f75077b32d5da3d5164648700a4dd3481632dacc03fd5ac6d40f15d1ae8a28e3209" +
			"e5a66f1eb2f80b949bbcc6da";

		public static void CheckEntryAssembly()
		{
		}
	}
}
