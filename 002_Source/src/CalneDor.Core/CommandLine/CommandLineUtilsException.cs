using System;

namespace CalneDor.Core.CommandLine
{
  /// <summary>
  /// A command line or a command-line document is not valid.
  /// </summary>
  [Serializable]
  public class CommandLineUtilsException : ArgumentException
  {
    /// <summary>
    /// Derives from ArgumentException, so handlers that catch ArgumentException also catch a bad
    /// command line or command-line document.
    /// </summary>
    public CommandLineUtilsException(string message)
      : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure, such as an XML load error, as the inner exception.
    /// </summary>
    public CommandLineUtilsException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
