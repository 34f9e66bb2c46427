/*
 * Registers no readable or writable formats, and its ReadTags returns false without adding any
 * tag.
 */
using ComponentOwl.Core.Collections;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Imaging.Metadata
{
    internal sealed class ExiftoolMetadataHandler : MetadataHandler
    {
        public ExiftoolMetadataHandler()
            : base(new SupportedImageFormat[0], new SupportedImageFormat[0])
        {
        }

        public override bool ReadTags(string path, ref Set<RawTag> tags)
        {
            return false;
        }
    }
}
