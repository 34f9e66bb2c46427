using System;

namespace ComponentOwl.Core.Languages
{
    /// <summary>
    /// Represents an error in a language or translation file.
    /// </summary>
    [Serializable]
    public class LanguageException : Exception
    {
        public LanguageException(string message)
            : base(message)
        {
        }

        public LanguageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
