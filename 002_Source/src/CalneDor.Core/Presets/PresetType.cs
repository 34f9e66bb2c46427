/*
 * Lists the three kinds of preset: default, current and custom.
 */
namespace CalneDor.Core.Presets
{
    public enum PresetType
    {
        Default,
        Current,
        Custom
    }
}
