/*
 * Serves as the base for metadata readers. Each handler declares the image formats it can read and
 * write, answers membership queries on those sets, and implements ReadTags to add RawTag values
 * for a file path.
 */
using System;
using System.Collections.Generic;
using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Imaging.Metadata
{
    internal abstract class MetadataHandler
    {
        private readonly ReadOnlySet<SupportedImageFormat> formatsRead;
        private readonly ReadOnlySet<SupportedImageFormat> formatsWrite;

        static MetadataHandler()
        {
            // Runs LibraryInfo.CheckEntryAssembly once, before the first instance is made or a
            // static member is used.
            LibraryInfo.CheckEntryAssembly();
        }

        protected MetadataHandler(IEnumerable<SupportedImageFormat> formatsRead,
                                  IEnumerable<SupportedImageFormat> formatsWrite)
        {
            Checks.CheckNotNull(formatsRead, "formatsRead");
            Checks.CheckNotNull(formatsWrite, "formatsWrite");

            // Both sequences must be non-null. An empty one means no format in that direction.
            this.formatsRead = new ReadOnlySet<SupportedImageFormat>(formatsRead);
            this.formatsWrite = new ReadOnlySet<SupportedImageFormat>(formatsWrite);
        }

        public bool CanReadFormat(SupportedImageFormat format)
        {
            return formatsRead.Contains(format);
        }

        public bool CanWriteFormat(SupportedImageFormat format)
        {
            return formatsWrite.Contains(format);
        }

        /// <summary>
        /// Implementations add what they find to tags and return a bool; the FreeImage reader
        /// returns false when the file cannot be loaded.
        /// </summary>
        public abstract bool ReadTags(string path, ref Set<RawTag> tags);
    }
}
