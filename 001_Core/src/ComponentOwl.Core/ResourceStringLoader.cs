/// <summary>
/// Strings by numeric id.
/// </summary>
internal static class ResourceStringLoader
{
	public static string GetString(int id)
	{
		switch (id)
		{
			case 15537:
				return "'OutputFormatting' property is not intended to change in this XmlTextWriter.";
			case 15548:
				return "temp";
			// Any id other than the two listed throws instead of returning null, so a wrong id
			// fails right at the call.
			default:
				throw new System.ArgumentOutOfRangeException("id", id, "No string has this id.");
		}
	}
}
