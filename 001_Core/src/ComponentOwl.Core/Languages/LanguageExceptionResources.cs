/*
 * Holds the message shown when a language file is invalid.
 */
namespace ComponentOwl.Core.Languages
{
    internal static class LanguageExceptionResources
    {
        public const string invalidLanguageFile = "The file is not a valid language file.";
    }
}
