/*
 * Lists the four kinds of preset property: child, group, simple and XML.
 */
namespace CalneDor.Core.Presets
{
    public enum PresetPropertyType
    {
        Child,
        Group,
        Simple,
        Xml
    }
}
