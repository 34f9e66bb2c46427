/*
 * Holds one tag value read from a file, together with its group, raw id, translation key and value
 * type. All five are set once in the constructor and exposed read-only.
 */
using System;
using ComponentOwl.Core;

namespace CalneDor.Core.Imaging.Metadata
{
    internal sealed class RawTag
    {
        private readonly RawTagGroup group;
        private readonly string id;
        private readonly TagKey key;
        private readonly TagType type;
        private readonly object value;

        static RawTag()
        {
            // Runs LibraryInfo.CheckEntryAssembly once, before the type is first used.
            LibraryInfo.CheckEntryAssembly();
        }

        public RawTag(RawTagGroup group, string id, TagKey key, TagType type, object value)
        {
            // Rejects an Undefined type and a null value, and validates id through
            // Checks.CheckString. key is not checked, so TagKey.Undefined is accepted.
            Checks.CheckString(id, "id");
            Checks.CheckNotEqual(type, TagType.Undefined, "type", "TagType.Undefined");
            Checks.CheckNotNull(value, "value");

            this.group = group;
            this.id = id;
            this.key = key;
            this.type = type;
            this.value = value;
        }

        public RawTagGroup Group
        {
            get { return group; }
        }

        public string Id
        {
            get { return id; }
        }

        public TagKey Key
        {
            get { return key; }
        }

        public TagType Type
        {
            get { return type; }
        }

        public object Value
        {
            get { return value; }
        }
    }
}
