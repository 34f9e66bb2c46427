namespace ComponentOwl.Core.Languages
{
    public static class LanguageLoader
    {
        /// <summary>
        /// The extension of language files, named <c>prefix.language.xml</c>.
        /// </summary>
        public const string LanguageFilenameExtension = ".xml";
    }
}
