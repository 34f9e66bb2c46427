/*
 * Ordered map from parameter keys to string values, empty when absent.
 */
using CalneDor.Core.CommandLine;

namespace CalneDor.Core.CommandLine
{
  public sealed class CommandLineParameters : NamesValues<string>
  {
  }
}
