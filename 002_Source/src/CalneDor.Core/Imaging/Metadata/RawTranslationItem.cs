/*
 * Maps a raw tag, by group and id, to a TagKey. The FreeImage reader looks these up by id and
 * treats a Key of TagKey.Undefined as having no typed metadata entry.
 */
using ComponentOwl.Core;

namespace CalneDor.Core.Imaging.Metadata
{
    internal sealed class RawTranslationItem
    {
        private readonly RawTagGroup group;
        private readonly string id;
        private readonly TagKey key;

        /// <summary>
        /// This constructor leaves all fields at their defaults, so id is null. Only the
        /// three-argument constructor validates id.
        /// </summary>
        public RawTranslationItem()
        {
            LibraryInfo.CheckEntryAssembly();
        }

        public RawTranslationItem(RawTagGroup group, string id, TagKey key)
        {
            Checks.CheckString(id, "id");

            this.group = group;
            this.id = id;
            this.key = key;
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
    }
}
