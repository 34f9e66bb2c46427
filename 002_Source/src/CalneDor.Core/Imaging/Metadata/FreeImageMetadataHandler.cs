/*
 * Reads EXIF tags from an image file through the FreeImage library and turns them into RawTag
 * values. The file is loaded, each wanted FreeImage metadata model is mapped to a RawTagGroup, and
 * each tag is looked up in MetadataTranslation by an id built from that group and the tag's
 * numeric ID. The translation entry supplies the wanted TagType, and the tag's FreeImage data type
 * decides how its stored array is converted to that type. Tags with no translation entry, or that
 * end up with no value, are dropped.
 */
using System;
using System.Globalization;
using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using FreeImageAPI;
using FreeImageAPI.Metadata;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Imaging.Metadata
{
    internal sealed class FreeImageMetadataHandler : MetadataHandler
    {
        /// <summary>
        /// Reads JPEG and Raw files and writes no format.
        /// </summary>
        public FreeImageMetadataHandler()
            : base(new[] {SupportedImageFormat.Jpeg, SupportedImageFormat.Raw}, new SupportedImageFormat[0])
        {
        }

        /// <summary>
        /// Returns false only when FreeImage cannot load the file. Otherwise it adds the converted
        /// tags to tags and returns true, even when none were added.
        /// </summary>
        public override bool ReadTags(string path, ref Set<RawTag> tags)
        {
            const FREE_IMAGE_LOAD_FLAGS flags = FREE_IMAGE_LOAD_FLAGS.RAW_PREVIEW | (FREE_IMAGE_LOAD_FLAGS) 0x10000;
            FIBITMAP bitmap = FreeImage.LoadEx(path, flags);

            if (bitmap.IsNull)
                return false;

            ImageMetadata imageMetadata = new ImageMetadata(bitmap);
            foreach (MetadataModel model in imageMetadata)
            {
                RawTagGroup tagGroup;
                // Only the three EXIF models are read. FIMD_EXIF_MAIN and FIMD_EXIF_EXIF both land
                // in ExifIfd, so tags from either share one group and one id space. Any other
                // model is skipped by continue.
                switch (model.Model)
                {
                    case FREE_IMAGE_MDMODEL.FIMD_EXIF_MAIN:
                        tagGroup = RawTagGroup.ExifIfd;
                        break;
                    case FREE_IMAGE_MDMODEL.FIMD_EXIF_INTEROP:
                        tagGroup = RawTagGroup.ExifInteropIfd;
                        break;
                    case FREE_IMAGE_MDMODEL.FIMD_EXIF_EXIF:
                        tagGroup = RawTagGroup.ExifIfd;
                        break;
                    default:
                        continue;
                }

                foreach (FreeImageAPI.Metadata.MetadataTag tag in model)
                {
                    // The id is built from the group and the tag's numeric ID as a string, and is
                    // the key into TranslationItemsRaw. A tag with no entry there is skipped.
                    string id = MetadataTranslation.GetRawTranslationItemId(tagGroup, tag.ID.ToString());

                    RawTranslationItem translationItem;
                    if (!MetadataTranslation.TranslationItemsRaw.TryGetValue(id, out translationItem))
                        continue;

                    // A translation item with a defined Key takes its TagType from the matching
                    // metadata item. Otherwise the type stays Undefined, and each data type below
                    // picks its own default, or none.
                    TagType type = translationItem.Key != TagKey.Undefined
                                       ? MetadataTranslation.TranslationItemsMetadata[translationItem.Key].Type
                                       : TagType.Undefined;
                    // value stays null whenever a conversion does not apply or fails, and such
                    // tags are not added. Because every branch that sets a value also has a
                    // defined type, RawTag's constructor, which rejects a null value and an
                    // Undefined type, never receives either.
                    object value = null;

                    switch (tag.Type)
                    {
                        case FREE_IMAGE_MDTYPE.FIDT_ASCII:
                            // ASCII text is cut at its first NUL character, so trailing NUL
                            // padding and anything after it are dropped. An Undefined target
                            // defaults to Text.
                            string text = (string) tag.Value;
                            if (text.Contains("\0"))
                                text = text.Substring(0, text.IndexOf("\0"));
                            if (type == TagType.Undefined)
                                type = TagType.Text;
                            switch (type)
                            {
                                case TagType.DateTime:
                                    // A DateTime target throws NotSupportedException, which ends
                                    // the whole read rather than skipping one tag.
                                    throw new NotSupportedException("Conversion from ASCII to DateTime not yet supported.");
                                case TagType.Integer:
                                    long integer;
                                    // Integer and Real targets parse with the invariant culture,
                                    // so 72 becomes the long 72 and 2.8 becomes the double 2.8.
                                    // Text that does not parse leaves value null, and the tag is
                                    // dropped.
                                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
                                        value = integer;
                                    break;
                                case TagType.Real:
                                    double real;
                                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real))
                                        value = real;
                                    break;
                                case TagType.Text:
                                    value = text;
                                    break;
                            }

                            break;
                        case FREE_IMAGE_MDTYPE.FIDT_BYTE:
                            // Byte data defaults to Blob and keeps the whole array. Integer and
                            // Real targets use only the first byte.
                            byte[] byteArray = (byte[]) tag.Value;
                            if (type == TagType.Undefined)
                                type = TagType.Blob;
                            switch (type)
                            {
                                case TagType.Blob:
                                    value = byteArray;
                                    break;
                                case TagType.Integer:
                                    value = (long) byteArray[0];
                                    break;
                                case TagType.Real:
                                    value = (double) byteArray[0];
                                    break;
                            }

                            break;
                        case FREE_IMAGE_MDTYPE.FIDT_DOUBLE:
                            double[] doubleArray = (double[]) tag.Value;
                            // Double data has no default type, so a double tag without a
                            // translation key is dropped. An Integer target uses Math.Round, which
                            // rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
                            if (type != TagType.Undefined)
                                switch (type)
                                {
                                    case TagType.Integer:
                                        value = (long) System.Math.Round(doubleArray[0]);
                                        break;
                                    case TagType.Real:
                                        value = doubleArray[0];
                                        break;
                                }

                            break;
                        case FREE_IMAGE_MDTYPE.FIDT_FLOAT:
                            // Float data follows the same rules as double, except that a Real
                            // target stores the value boxed as a float rather than a double.
                            float[] floatArray = (float[]) tag.Value;
                            if (type != TagType.Undefined)
                                switch (type)
                                {
                                    case TagType.Integer:
                                        value = (long) System.Math.Round(floatArray[0]);
                                        break;
                                    case TagType.Real:
                                        value = floatArray[0];
                                        break;
                                }

                            break;
                        case FREE_IMAGE_MDTYPE.FIDT_LONG:
                            // Signed and unsigned integer arrays default to Integer and convert
                            // only their first element, to long or double.
                            uint[] uintArray = (uint[]) tag.Value;
                            if (type == TagType.Undefined)
                                type = TagType.Integer;
                            switch (type)
                            {
                                case TagType.Integer:
                                    value = (long) uintArray[0];
                                    break;
                                case TagType.Real:
                                    value = (double) uintArray[0];
                                    break;
                            }

                            break;
                        case FREE_IMAGE_MDTYPE.FIDT_RATIONAL:
                            // Rationals default to Real. An Integer target divides numerator by
                            // denominator in long arithmetic, truncating toward zero, while a Real
                            // target divides as double, so 7/2 gives 3 as Integer and 3.5 as Real.
                            FIURational[] frationalArray = (FIURational[]) tag.Value;
                            if (type == TagType.Undefined)
                                type = TagType.Real;
                            switch (type)
                            {
                                case TagType.Integer:
                                    value = (long) frationalArray[0].Numerator/(long) frationalArray[0].Denominator;
                                    break;
                                case TagType.Real:
                                    value = (double) frationalArray[0].Numerator/frationalArray[0].Denominator;
                                    break;
                            }

                            break;
                        case FREE_IMAGE_MDTYPE.FIDT_SBYTE:
                            sbyte[] sbyteArray = (sbyte[]) tag.Value;
                            if (type == TagType.Undefined)
                                type = TagType.Integer;
                            switch (type)
                            {
                                case TagType.Integer:
                                    value = (long) sbyteArray[0];
                                    break;
                                case TagType.Real:
                                    value = (double) sbyteArray[0];
                                    break;
                            }

                            break;
                        case FREE_IMAGE_MDTYPE.FIDT_SHORT:
                            // Unsigned shorts are the only numeric type here that can also become
                            // Text, as the decimal string of the first element, so 3 becomes "3".
                            ushort[] ushortArray = (ushort[]) tag.Value;
                            if (type == TagType.Undefined)
                                type = TagType.Integer;
                            switch (type)
                            {
                                case TagType.Integer:
                                    value = (long) ushortArray[0];
                                    break;
                                case TagType.Real:
                                    value = (double) ushortArray[0];
                                    break;
                                case TagType.Text:
                                    value = Convert.ToString(ushortArray[0]);
                                    break;
                            }

                            break;
                        case FREE_IMAGE_MDTYPE.FIDT_SLONG:
                            int[] intArray = (int[]) tag.Value;
                            if (type == TagType.Undefined)
                                type = TagType.Integer;
                            switch (type)
                            {
                                case TagType.Integer:
                                    value = (long) intArray[0];
                                    break;
                                case TagType.Real:
                                    value = (double) intArray[0];
                                    break;
                            }

                            break;
                        case FREE_IMAGE_MDTYPE.FIDT_SRATIONAL:
                            // Signed rationals convert like unsigned ones. The long division
                            // truncates toward zero, so -7/2 gives -3 as Integer and -3.5 as Real.
                            FIRational[] srationalArray = (FIRational[]) tag.Value;
                            if (type == TagType.Undefined)
                                type = TagType.Real;
                            switch (type)
                            {
                                case TagType.Integer:
                                    value = (long) srationalArray[0].Numerator/(long) srationalArray[0].Denominator;
                                    break;
                                case TagType.Real:
                                    value = (double) srationalArray[0].Numerator/srationalArray[0].Denominator;
                                    break;
                            }

                            break;
                        case FREE_IMAGE_MDTYPE.FIDT_SSHORT:
                            short[] shortArray = (short[]) tag.Value;
                            if (type == TagType.Undefined)
                                type = TagType.Integer;
                            switch (type)
                            {
                                case TagType.Integer:
                                    value = (long) shortArray[0];
                                    break;
                                case TagType.Real:
                                    value = (double) shortArray[0];
                                    break;
                            }

                            break;
                    }

                    if (value != null)
                        tags.Add(new RawTag(tagGroup, id, translationItem.Key, type, value));
                }
            }

            // The bitmap is released after every model and tag has been read from it.
            FreeImage.Unload(bitmap);
            return true;
        }
    }
}
