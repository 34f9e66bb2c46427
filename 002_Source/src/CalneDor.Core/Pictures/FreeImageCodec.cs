/*
 * Adapts the native FreeImage library to the program's Codec contract. It lists which FreeImage
 * formats can be read, written, optimized or used on the web, and decodes files and streams into
 * planar Picture objects. It encodes Pictures back through FreeImage and searches for a JPEG or
 * JPEG 2000 quality that meets a size target. Both public decode overloads go through the private
 * Decode(ref dib, ...) core, which shrinks to a thumbnail, widens palettized images to 24 bits and
 * copies each pixel into the target depth. Encoding builds a fresh FreeImage bitmap from the
 * Picture planes and hands it to the private Encode, which sets the resolution, saves and frees
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ComponentOwl.Core;

namespace CalneDor.Core.Pictures
{
  /// <summary>
  /// Holds no per-instance state; the only shared data is the static extension cache, so any
  /// instance can serve decode, encode and optimize calls in turn.
  /// </summary>
  internal sealed class FreeImageCodec : Codec
  {
    //--------------------------------------------------------------------

    #region Constants and Fields

    private const Int32 DIB_RGB_COLORS = 0;

    /// <summary>
    /// Filled by SupportedExtensionItems on first read and never rebuilt; being static, all
    /// instances share one list.
    /// </summary>
    private static System.Collections.ObjectModel.ReadOnlyCollection<ExtensionItem> extensionItems;

    #endregion

    //--------------------------------------------------------------------

    #region Protected Properties

    protected override CodecType Type
    {
      // The same value is stamped on every ExtensionItem built by SupportedExtensionItems.
      get { return CodecType.FreeImage; }
    }

    #endregion

    //--------------------------------------------------------------------

    #region Internal Properties

    internal override System.Collections.ObjectModel.ReadOnlyCollection<ExtensionItem> SupportedExtensionItems
    {
      get
      {
        // The list is built only while the cache is null; later calls return the same read-only
        // collection.
        if (extensionItems == null)
        {
          List<ExtensionItem> extensionItemList = new List<ExtensionItem>();
          // Walks every value of FreeImage's format enum, so the list order follows the enum and
          // each FreeImage format yields at most one item.
          foreach (FreeImageAPI.FREE_IMAGE_FORMAT freeImageFormat in Enum.GetValues(typeof(FreeImageAPI.FREE_IMAGE_FORMAT)))
          {
            // Skipping not supported and never used formats:
            if (freeImageFormat == FreeImageAPI.FREE_IMAGE_FORMAT.FIF_UNKNOWN ||
                freeImageFormat == FreeImageAPI.FREE_IMAGE_FORMAT.FIF_ICO)
              continue;

            // The Read and Write bits come straight from FreeImage's plugin queries; a format that
            // supports neither is skipped.
            CodecSupport codecSupport = CodecSupport.None;
            if (FreeImageAPI.FreeImage.FIFSupportsReading(freeImageFormat))
              codecSupport |= CodecSupport.Read;
            if (FreeImageAPI.FreeImage.FIFSupportsWriting(freeImageFormat))
              codecSupport |= CodecSupport.Write;
            if (codecSupport == CodecSupport.None)
              continue;

            // Export abilities are folded into the program's three integer depths: 24, 8 or 4 bpp
            // export counts as Bpp8, unsigned 16-bit export as Bpp16 and RGB float export as
            // Bpp32.
            SupportedBitDepths supportedBitDepths = SupportedBitDepths.None;
            if (FreeImageAPI.FreeImage.FIFSupportsExportBPP(freeImageFormat, 24) ||
                FreeImageAPI.FreeImage.FIFSupportsExportBPP(freeImageFormat, 8) ||
                FreeImageAPI.FreeImage.FIFSupportsExportBPP(freeImageFormat, 4))
              supportedBitDepths |= SupportedBitDepths.Bpp8;
            if (FreeImageAPI.FreeImage.FIFSupportsExportType(freeImageFormat, FreeImageAPI.FREE_IMAGE_TYPE.FIT_UINT16))
              supportedBitDepths |= SupportedBitDepths.Bpp16;
            if (FreeImageAPI.FreeImage.FIFSupportsExportType(freeImageFormat, FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGBF))
              supportedBitDepths |= SupportedBitDepths.Bpp32;
            // A format that can't be read and can export none of those depths is dropped. A
            // readable one stays even with no export depth and is then given Bpp8.
            if (!((codecSupport & CodecSupport.Read) == CodecSupport.Read) &&
                supportedBitDepths == SupportedBitDepths.None)
              continue;

            // If a format doesn't support current set of bit depth export flags, "perhaps wrong format".
            if (supportedBitDepths == SupportedBitDepths.None)
              supportedBitDepths |= SupportedBitDepths.Bpp8;

            // FreeImage returns the extensions as one comma-separated string; each entry gets a
            // leading dot, so a list "a,b" becomes ".a" and ".b".
            String[] extensions =
              FreeImageAPI.FreeImage.GetFIFExtensionList(freeImageFormat).Split(",".ToCharArray());
            for (Int32 i = 0; i < extensions.Length; i++)
              extensions[i] = String.Format(".{0}", extensions[i]);

            // Optimizable formats:
            switch (freeImageFormat)
            {
              // Optimize accepts exactly these three formats, so the Optimize flag marks the same
              // set.
              case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_J2K:
              case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JP2:
              case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JPEG:
                codecSupport |= CodecSupport.Optimize;
                break;
            }

            // Web only formats:
            switch (freeImageFormat)
            {
              // The Web flag is set for these five formats whenever they survive the read, write
              // and depth checks above.
              case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_GIF:
              case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JPEG:
              case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_J2K:
              case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JP2:
              case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PNG:
                codecSupport |= CodecSupport.Web;
                break;
            }

            // The Format field comes from GetSupportedImageFormat, so raw and non-raw variants
            // such as FIF_PBM and FIF_PBMRAW give two items with the same Format.
            ExtensionItem extensionItem =
              new ExtensionItem(
                FreeImageAPI.FreeImage.GetFIFDescription(freeImageFormat),
                extensions,
                FreeImageCodec.GetSupportedImageFormat(freeImageFormat),
                supportedBitDepths,
                CodecType.FreeImage,
                codecSupport);
            extensionItemList.Add(extensionItem);
          }
          // AsReadOnly wraps the list, so callers can't add or remove items through the returned
          // collection.
          extensionItems = extensionItemList.AsReadOnly();
        }
        return extensionItems;
      }
    }

    #endregion

    //--------------------------------------------------------------------

    #region Internal Methods

    internal override SupportedImageFormat GetFormatFromFile(String path)
    {
      Checks.CheckFileExists(path, "path");

      // Detection uses only FreeImage's reading of the file content. Unlike Decode there is no
      // fallback to the file extension, so an unrecognized file gives Unknown.
      return GetSupportedImageFormat(FreeImageAPI.FreeImage.GetFileType(path, 0));
    }

    /// <summary>
    /// Maps a FreeImage format to the program's enum. FIF_UNKNOWN and FIF_ICO give Unknown, the raw
    /// and non-raw PBM, PGM and PPM variants collapse into one value each, and any FreeImage value
    /// not listed also gives Unknown.
    /// </summary>
    private static SupportedImageFormat GetSupportedImageFormat(FreeImageAPI.FREE_IMAGE_FORMAT fif)
    {
      switch (fif)
      {
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_UNKNOWN: return SupportedImageFormat.Unknown;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_BMP: return SupportedImageFormat.Bmp;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_ICO: return SupportedImageFormat.Unknown;   // NI
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JPEG: return SupportedImageFormat.Jpeg;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JNG: return SupportedImageFormat.Jng;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_KOALA: return SupportedImageFormat.Koala;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_IFF: return SupportedImageFormat.Iff;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_MNG: return SupportedImageFormat.Mng;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PBM: return SupportedImageFormat.Pbm;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PBMRAW: return SupportedImageFormat.Pbm;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PCD: return SupportedImageFormat.Pcd;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PCX: return SupportedImageFormat.Pcx;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PGM: return SupportedImageFormat.Pgm;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PGMRAW: return SupportedImageFormat.Pgm;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PNG: return SupportedImageFormat.Png;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PPM: return SupportedImageFormat.Ppm;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PPMRAW: return SupportedImageFormat.Ppm;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_RAS: return SupportedImageFormat.Ras;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_TARGA: return SupportedImageFormat.Targa;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_TIFF: return SupportedImageFormat.Tiff;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_WBMP: return SupportedImageFormat.Wbmp;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PSD: return SupportedImageFormat.Psd;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_CUT: return SupportedImageFormat.Cut;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_XBM: return SupportedImageFormat.Xbm;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_XPM: return SupportedImageFormat.Xpm;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_DDS: return SupportedImageFormat.Dds;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_GIF: return SupportedImageFormat.Gif;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_HDR: return SupportedImageFormat.Hdr;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_FAXG3: return SupportedImageFormat.FaxG3;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_SGI: return SupportedImageFormat.Sgi;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_EXR: return SupportedImageFormat.Exr;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_J2K: return SupportedImageFormat.J2K;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JP2: return SupportedImageFormat.Jp2;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PFM: return SupportedImageFormat.Pfm;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PICT: return SupportedImageFormat.Pict;
        case FreeImageAPI.FREE_IMAGE_FORMAT.FIF_RAW: return SupportedImageFormat.Raw;
        default: return SupportedImageFormat.Unknown;
      }
    }

    /// <summary>
    /// Reverse mapping used for encoding and for stream decode hints. It covers only some of the
    /// values GetSupportedImageFormat can produce; Jng, Iff or Psd, for example, reach the default
    /// and throw ApplicationException. Pbm, Pgm and Ppm always map to the non-raw FreeImage value.
    /// </summary>
    private FreeImageAPI.FREE_IMAGE_FORMAT GetFreeImageFormat(SupportedImageFormat format)
    {
      switch (format)
      {
        case SupportedImageFormat.Bmp: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_BMP;
        case SupportedImageFormat.Exr: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_EXR;
        case SupportedImageFormat.Gif: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_GIF;
        case SupportedImageFormat.Hdr: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_HDR;
        case SupportedImageFormat.J2K: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_J2K;
        case SupportedImageFormat.Jp2: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JP2;
        case SupportedImageFormat.Jpeg: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JPEG;
        case SupportedImageFormat.Pbm: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PBM;
        case SupportedImageFormat.Pfm: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PFM;
        case SupportedImageFormat.Pgm: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PGM;
        case SupportedImageFormat.Pict: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PICT;
        case SupportedImageFormat.Png: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PNG;
        case SupportedImageFormat.Ppm: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PPM;
        case SupportedImageFormat.Targa: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_TARGA;
        case SupportedImageFormat.Tiff: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_TIFF;
        case SupportedImageFormat.Wbmp: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_WBMP;
        case SupportedImageFormat.Xpm: return FreeImageAPI.FREE_IMAGE_FORMAT.FIF_XPM;
        default: throw new ApplicationException(FreeImageCodec.MessageErrorUnsupportedFormat);
      }
    }

    #endregion

    //--------------------------------------------------------------------

    #region Internal Methods

    internal override Picture Decode(
      String path, BitDepth preferredBitDepth, Size thumbnailSize, PictureLoadOptions options)
    {
      Checks.CheckFileExists(path, "path");
      Checks.CheckNotNull(options, "options");

      // The type is first taken from the file content, then from the file name's extension. When
      // both fail the method returns null rather than throwing, so callers must test for null.
      FreeImageAPI.FREE_IMAGE_FORMAT format = FreeImageAPI.FreeImage.GetFileType(path, 0);
      if (format == FreeImageAPI.FREE_IMAGE_FORMAT.FIF_UNKNOWN)
        format = FreeImageAPI.FreeImage.GetFIFFromFilename(path);
      if (format == FreeImageAPI.FREE_IMAGE_FORMAT.FIF_UNKNOWN)
        return null;

      // A JPEG loaded for a thumbnail gets a scaled fast load; otherwise the options decide the
      // flags (see GetFlags).
      FreeImageAPI.FREE_IMAGE_LOAD_FLAGS flags = FreeImageCodec.GetFlags(options, format, thumbnailSize);
      // A failed load gives a null handle and again a null result; there is nothing to free in
      // that case.
      FreeImageAPI.FIBITMAP dib = FreeImageAPI.FreeImage.Load(format, path, flags);
      if (dib.IsNull)
        return null;

      SupportedImageFormat supportedFormat = FreeImageCodec.GetSupportedImageFormat(format);
      Picture picture;
      // dib goes by ref because the core may replace it with a rescaled or 24-bit copy after
      // freeing the original; the finally then unloads whichever handle is current, even when the
      // core throws.
      try
      {
        picture = Decode(ref dib, preferredBitDepth, thumbnailSize, supportedFormat);
      }
      finally
      {
        FreeImageAPI.FreeImage.Unload(dib);
      }

      return picture;
    }

    internal override Picture Decode(
      Stream stream, SupportedImageFormat suggestedFormat, BitDepth preferredBitDepth, Size thumbnailSize,
      PictureLoadOptions options)
    {
      Checks.CheckNotNull(stream, "stream");
      Checks.CheckTrue(stream.CanRead, "stream.CanRead");
      Checks.CheckNotNull(options, "options");

      // format starts as FIF_UNKNOWN so that LoadFromStream detects the type from the stream and
      // writes the detected value back through its ref argument.
      FreeImageAPI.FREE_IMAGE_FORMAT format = FreeImageAPI.FREE_IMAGE_FORMAT.FIF_UNKNOWN;
      // The flags are chosen before the type is known, so the suggested format serves as the hint.
      // A suggestion GetFreeImageFormat can't map, such as Iff, makes this call throw before
      // anything is read; an Unknown suggestion passes FIF_UNKNOWN.
      FreeImageAPI.FREE_IMAGE_LOAD_FLAGS flags =
        FreeImageCodec.GetFlags(options,
          suggestedFormat != SupportedImageFormat.Unknown ? GetFreeImageFormat(suggestedFormat) : format, thumbnailSize);
      FreeImageAPI.FIBITMAP dib = FreeImageAPI.FreeImage.LoadFromStream(stream, flags, ref format);
      if (dib.IsNull)
        return null;

      // The detected format wins, and the caller's suggestion is used only when FreeImage reported
      // none. If neither names a known format, the loaded bitmap is freed here and null is
      // returned.
      SupportedImageFormat supportedFormat = format != FreeImageAPI.FREE_IMAGE_FORMAT.FIF_UNKNOWN ?
        FreeImageCodec.GetSupportedImageFormat(format) : suggestedFormat;      
      if (supportedFormat == SupportedImageFormat.Unknown)
      {
        FreeImageAPI.FreeImage.Unload(dib);
        return null;
      }
      Picture picture;
      try
      {
        // Same ownership rule as the path overload: the core may swap dib, and the finally frees
        // the current handle.
        picture = Decode(ref dib, preferredBitDepth, thumbnailSize, supportedFormat);
      }
      finally
      {
        FreeImageAPI.FreeImage.Unload(dib);
      }

      return picture;
    }

    /// <summary>
    /// Shared decoding core. Each handle it replaces is freed at once, and the last one is left for
    /// the caller to unload. It accepts standard bitmaps and RGB16, RGBF, RGBA16 and RGBAF images.
    /// It then copies pixels into a new Picture indexed [channel, row, column], with channel 0 red,
    /// 1 green and 2 blue, converting from the decoded depth to the target depth.
    /// </summary>
    unsafe private Picture Decode(
      ref FreeImageAPI.FIBITMAP dib, BitDepth preferredBitDepth, Size thumbnailSize, SupportedImageFormat format)
    {
      // The thumbnail block sets these only to decide whether to rescale; they are read again from
      // the final bitmap before the pixel copy.
      Int32 width, height;

      // In case where thumbnail size isn't empty but another size was requested with flags:
      if (!thumbnailSize.IsEmpty)
      {
        // The bitmap is only ever shrunk: when it already fits inside thumbnailSize in both
        // directions its own size is kept; otherwise Conversions.ToIsotropicSize computes the
        // target from the bitmap size and the box.
        Size size = new Size((Int32)FreeImageAPI.FreeImage.GetWidth(dib), (Int32)FreeImageAPI.FreeImage.GetHeight(dib));
        if (size.Width > thumbnailSize.Width || size.Height > thumbnailSize.Height)
        {
          Size isotropicSize = Conversions.ToIsotropicSize(size, thumbnailSize, false, false);
          width = isotropicSize.Width; height = isotropicSize.Height;
        }
        else
        {
          width = size.Width; height = size.Height;
        }
        // A rescale happens only when the size really changes, as for a 4000x3000 image against a
        // 160x120 box; the bicubic copy replaces dib and the original is freed right away.
        if (width != size.Width || height != size.Height)
        {
          FreeImageAPI.FIBITMAP rescaledDib =
            FreeImageAPI.FreeImage.Rescale(dib, width, height, FreeImageAPI.FREE_IMAGE_FILTER.FILTER_BICUBIC);
          FreeImageAPI.FreeImage.Unload(dib);
          dib = rescaledDib;
        }
      }

      // Image types outside these five, for example FIT_UINT16 or FIT_COMPLEX, are rejected with
      // PictureException.
      switch (FreeImageAPI.FreeImage.GetImageType(dib))
      {
        case FreeImageAPI.FREE_IMAGE_TYPE.FIT_BITMAP:
        case FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGB16:
        case FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGBF:
        case FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGBA16:
        case FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGBAF:
          break;
        default:
          throw new PictureException("Non-bitmap image types are not supported.");
      }

      // Converting all non-24 bitmaps to 24 bit:
      if (FreeImageAPI.FreeImage.GetColorsUsed(dib) != 0)
      {
        // A nonzero palette count marks a palettized bitmap of 8 bpp or less; it is converted to
        // 24-bit BGR so that the copy loops see direct color.
        FreeImageAPI.FIBITMAP dib24 = FreeImageAPI.FreeImage.ConvertTo24Bits(dib);
        FreeImageAPI.FreeImage.Unload(dib);
        dib = dib24;
      }

      // Only RGB and RGB-with-alpha bitmaps reach the copy loops; any other color type, e.g. CMYK,
      // drops out of the switch to the final throw.
      switch (FreeImageAPI.FreeImage.GetColorType(dib))
      {
        case FreeImageAPI.FREE_IMAGE_COLOR_TYPE.FIC_RGB:
        case FreeImageAPI.FREE_IMAGE_COLOR_TYPE.FIC_RGBALPHA:
          width = (Int32)FreeImageAPI.FreeImage.GetWidth(dib);
          height = (Int32)FreeImageAPI.FreeImage.GetHeight(dib);
          Int32 depth;
          // depth is the byte stride between pixels from GetBitDepth: 3 or 4 for 8-bit channels, 6
          // or 8 for 16-bit and 12 for float, so an alpha channel is simply stepped over. A
          // 128-bpp RGBAF bitmap passes the type check but gets Undefined here and throws.
          BitDepth decodedBitDepth = FreeImageCodec.GetBitDepth(FreeImageAPI.FreeImage.GetBPP(dib), out depth);
          if (decodedBitDepth == BitDepth.Undefined)
            throw new PictureException("Unsupported bit depth.");

          // If format doesn't support preferred bit depth or preferred bit depth is undefined, 
          // then current decoded bit depth will be accounted as preferred:
          BitDepth bitDepth =
            (preferredBitDepth == BitDepth.Undefined) ? decodedBitDepth : preferredBitDepth;
          // The mean of the horizontal and vertical densities is used, e.g. 2835 and 3937 dots per
          // meter give 3386, before conversion to dots per inch; a bitmap with both values zero
          // gets 72.
          Double resolution = (FreeImageAPI.FreeImage.GetDotsPerMeterX(dib) + FreeImageAPI.FreeImage.GetDotsPerMeterY(dib)) / 2d;
          if (resolution != 0)
            resolution = Conversions.ConvertPrintResolution(resolution, ResolutionUnit.DotsPerMeter, ResolutionUnit.DotsPerInch);
          else
            resolution = 72;   // Default print resolution value for PhotoShop.
          // The Picture is created at the target depth with three RGB planes; the branches below
          // fill it from whatever depth was decoded.
          Picture picture = new Picture(ColorSpace.Rgb, bitDepth, width, height, resolution, format);

          // The outer switch on target depth and the inner switch on decoded depth give twelve
          // copy loops. Each loop reads scanline (height - 1) - y for picture row y because
          // FreeImage stores rows bottom-up, so picture row 0 is the top of the image.
          switch (bitDepth)
          {
            case BitDepth.Bpp8:
              Byte[,,] pictureData8 = picture.Data8;
              switch (decodedBitDepth)
              {
                case BitDepth.Bpp8:
                  // The 8-to-8 case writes through raw pointers: it pins Data8 and treats it as
                  // three planes of PlaneSize bytes one after another, filling red, green and blue
                  // row by row. 8-bit scanlines hold blue at offset 0, green at 1 and red at 2,
                  // hence the reversed offsets.
                  fixed (Byte* pictureDataPointer = &pictureData8[0, 0, 0])
                  {
                    Byte* picturePointerR = pictureDataPointer;
                    Byte* picturePointerG = picturePointerR + picture.PlaneSize;
                    Byte* picturePointerB = picturePointerG + picture.PlaneSize;
                    for (Int32 y = 0; y < height; y++)
                    {
                      Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                      for (Int32 x = 0; x < width; x++)
                      {
                        *(picturePointerR++) = *(scanline + 2);    // R
                        *(picturePointerG++) = *(scanline + 1);    // G
                        *(picturePointerB++) = *(scanline + 0);    // B
                        scanline += depth;
                      }
                    }
                  }
                  break;
                // 16-bit source pixels hold red, green and blue as little-endian 16-bit words at
                // offsets 0, 2 and 4. Reading only the odd offsets takes each high byte, so 0x12AB
                // becomes 0x12.
                case BitDepth.Bpp16:
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      pictureData8[0, y, x] = *(scanline + 1);
                      pictureData8[1, y, x] = *(scanline + 3);
                      pictureData8[2, y, x] = *(scanline + 5);
                      scanline += depth;
                    }
                  }
                  break;
                // Float source pixels hold three 4-byte floats at offsets 0, 4 and 8. Each is
                // rebuilt from its bytes with BitConverter and clamped to 0..1, so 1.3 becomes 1
                // and -0.1 becomes 0. It is then scaled to 32-bit and down to 8-bit by Picture's
                // converters, reusing the one buffer for all three channels.
                case BitDepth.Bpp32:
                  Byte[] buffer = new Byte[4];
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      buffer[0] = *(scanline + 0);
                      buffer[1] = *(scanline + 1);
                      buffer[2] = *(scanline + 2);
                      buffer[3] = *(scanline + 3);
                      pictureData8[0, y, x] =
                        Picture.GetValue8(Picture.GetValue32(System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0f), 1f)));
                      buffer[0] = *(scanline + 4);
                      buffer[1] = *(scanline + 5);
                      buffer[2] = *(scanline + 6);
                      buffer[3] = *(scanline + 7);
                      pictureData8[1, y, x] =
                        Picture.GetValue8(Picture.GetValue32(System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0f), 1f)));
                      buffer[0] = *(scanline + 8);
                      buffer[1] = *(scanline + 9);
                      buffer[2] = *(scanline + 10);
                      buffer[3] = *(scanline + 11);
                      pictureData8[2, y, x] =
                        Picture.GetValue8(Picture.GetValue32(System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0f), 1f)));
                      scanline += depth;
                    }
                  }
                  break;
              }
              break;
            case BitDepth.Bpp16:
              UInt16[,,] pictureData16 = picture.Data16;
              switch (decodedBitDepth)
              {
                // 8-bit channels are widened with Picture.GetValue16, again taking red from offset
                // 2 and blue from offset 0.
                case BitDepth.Bpp8:
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      pictureData16[0, y, x] = Picture.GetValue16(*(scanline + 2));
                      pictureData16[1, y, x] = Picture.GetValue16(*(scanline + 1));
                      pictureData16[2, y, x] = Picture.GetValue16(*(scanline + 0));
                      scanline += depth;
                    }
                  }
                  break;
                // Each 16-bit channel is rebuilt as high byte shifted left 8 plus low byte, e.g.
                // bytes 0x34 then 0x12 give 0x1234 (4660), and stored unchanged.
                case BitDepth.Bpp16:
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      pictureData16[0, y, x] = (UInt16)((*(scanline + 1) << 8) + (*(scanline + 0)));
                      pictureData16[1, y, x] = (UInt16)((*(scanline + 3) << 8) + (*(scanline + 2)));
                      pictureData16[2, y, x] = (UInt16)((*(scanline + 5) << 8) + (*(scanline + 4)));
                      scanline += depth;
                    }
                  }
                  break;
                // Clamped float channels are scaled to 32-bit and then to 16-bit, as in the 8-bit
                // target branch.
                case BitDepth.Bpp32:
                  Byte[] buffer = new Byte[4];
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      buffer[0] = *(scanline + 0);
                      buffer[1] = *(scanline + 1);
                      buffer[2] = *(scanline + 2);
                      buffer[3] = *(scanline + 3);
                      pictureData16[0, y, x] =
                        Picture.GetValue16(Picture.GetValue32(System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0f), 1f)));
                      buffer[0] = *(scanline + 4);
                      buffer[1] = *(scanline + 5);
                      buffer[2] = *(scanline + 6);
                      buffer[3] = *(scanline + 7);
                      pictureData16[1, y, x] =
                        Picture.GetValue16(Picture.GetValue32(System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0f), 1f)));
                      buffer[0] = *(scanline + 8);
                      buffer[1] = *(scanline + 9);
                      buffer[2] = *(scanline + 10);
                      buffer[3] = *(scanline + 11);
                      pictureData16[2, y, x] =
                        Picture.GetValue16(Picture.GetValue32(System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0f), 1f)));
                      scanline += depth;
                    }
                  }
                  break;
              }
              break;
            case BitDepth.Bpp32:
              UInt32[,,] pictureData32 = picture.Data32;
              switch (decodedBitDepth)
              {
                // 8-bit channels go straight to GetValue32, keeping the blue-first byte order.
                case BitDepth.Bpp8:
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      pictureData32[0, y, x] = Picture.GetValue32(*(scanline + 2));
                      pictureData32[1, y, x] = Picture.GetValue32(*(scanline + 1));
                      pictureData32[2, y, x] = Picture.GetValue32(*(scanline + 0));
                      scanline += depth;
                    }
                  }
                  break;
                case BitDepth.Bpp16:
                  Single[] channelGammaTable = new Single[65536];
                  for (Int32 i = 0; i <= 65535; i++)
                    channelGammaTable[i] = (Single)i / 65535f;
                  // Each 16-bit channel is assembled from its two little-endian bytes and passed
                  // to GetValue32.
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      pictureData32[0, y, x] = Picture.GetValue32((UInt16)((*(scanline + 1) << 8) + (*(scanline + 0))));
                      pictureData32[1, y, x] = Picture.GetValue32((UInt16)((*(scanline + 3) << 8) + (*(scanline + 2))));
                      pictureData32[2, y, x] = Picture.GetValue32((UInt16)((*(scanline + 5) << 8) + (*(scanline + 4))));
                      scanline += depth;
                    }
                  }
                  break;
                // Float channels are clamped to 0..1 and converted by GetValue32 with no
                // intermediate depth.
                case BitDepth.Bpp32:
                  Byte[] buffer = new Byte[4];
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      buffer[0] = *(scanline + 0);
                      buffer[1] = *(scanline + 1);
                      buffer[2] = *(scanline + 2);
                      buffer[3] = *(scanline + 3);
                      pictureData32[0, y, x] = Picture.GetValue32(System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0f), 1f));
                      buffer[0] = *(scanline + 4);
                      buffer[1] = *(scanline + 5);
                      buffer[2] = *(scanline + 6);
                      buffer[3] = *(scanline + 7);
                      pictureData32[1, y, x] = Picture.GetValue32(System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0f), 1f));
                      buffer[0] = *(scanline + 8);
                      buffer[1] = *(scanline + 9);
                      buffer[2] = *(scanline + 10);
                      buffer[3] = *(scanline + 11);
                      pictureData32[2, y, x] = Picture.GetValue32(System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0f), 1f));
                      scanline += depth;
                    }
                  }
                  break;
              }
              break;
            case BitDepth.Bpp64Floating:
              Double[,,] pictureData64Floating = picture.Data64Floating;
              switch (decodedBitDepth)
              {
                // 8-bit channels become doubles through GetValue64Floating, with the same byte
                // order as above.
                case BitDepth.Bpp8:
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      pictureData64Floating[0, y, x] = Picture.GetValue64Floating(*(scanline + 2));
                      pictureData64Floating[1, y, x] = Picture.GetValue64Floating(*(scanline + 1));
                      pictureData64Floating[2, y, x] = Picture.GetValue64Floating(*(scanline + 0));
                      scanline += depth;
                    }
                  }
                  break;
                case BitDepth.Bpp16:
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      pictureData64Floating[0, y, x] = Picture.GetValue64Floating((UInt16)((*(scanline + 1) << 8) + (*(scanline + 0))));
                      pictureData64Floating[1, y, x] = Picture.GetValue64Floating((UInt16)((*(scanline + 3) << 8) + (*(scanline + 2))));
                      pictureData64Floating[2, y, x] = Picture.GetValue64Floating((UInt16)((*(scanline + 5) << 8) + (*(scanline + 4))));
                      scanline += depth;
                    }
                  }
                  break;
                // Float channels are clamped to 0..1 and widened to double with no scaling, so
                // 0.25f is stored as 0.25.
                case BitDepth.Bpp32:
                  Byte[] buffer = new Byte[4];
                  for (Int32 y = 0; y < height; y++)
                  {
                    Byte* scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                    for (Int32 x = 0; x < width; x++)
                    {
                      buffer[0] = *(scanline + 0);
                      buffer[1] = *(scanline + 1);
                      buffer[2] = *(scanline + 2);
                      buffer[3] = *(scanline + 3);
                      pictureData64Floating[0, y, x] = System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0), 1);
                      buffer[0] = *(scanline + 4);
                      buffer[1] = *(scanline + 5);
                      buffer[2] = *(scanline + 6);
                      buffer[3] = *(scanline + 7);
                      pictureData64Floating[1, y, x] = System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0), 1);
                      buffer[0] = *(scanline + 8);
                      buffer[1] = *(scanline + 9);
                      buffer[2] = *(scanline + 10);
                      buffer[3] = *(scanline + 11);
                      pictureData64Floating[2, y, x] = System.Math.Min(System.Math.Max(BitConverter.ToSingle(buffer, 0), 0), 1);
                      scanline += depth;
                    }
                  }
                  break;
              }
              break;
          }
          return picture;
      }

      // Reached only for a color type other than RGB or RGBA; the current dib is still freed by
      // the caller's finally.
      throw new PictureException("Non-RGB color formats are not supported.");
    }

    /// <summary>
    /// With a non-empty thumbnailSize the options are ignored: a JPEG gets JPEG_FAST with the
    /// longer requested side in the upper 16 bits, e.g. 160x120 gives 160 &lt;&lt; 16 = 10485760,
    /// and any other format gets DEFAULT. Without a thumbnail the options give per-format flags,
    /// and null options give DEFAULT.
    /// </summary>
    private static FreeImageAPI.FREE_IMAGE_LOAD_FLAGS GetFlags(
      PictureLoadOptions options, FreeImageAPI.FREE_IMAGE_FORMAT fif, Size thumbnailSize)
    {
      FreeImageAPI.FREE_IMAGE_LOAD_FLAGS flags = FreeImageAPI.FREE_IMAGE_LOAD_FLAGS.DEFAULT;

      if (!thumbnailSize.IsEmpty)
      {
        if (fif == FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JPEG)
        {
          flags = FreeImageAPI.FREE_IMAGE_LOAD_FLAGS.JPEG_FAST |
            (FreeImageAPI.FREE_IMAGE_LOAD_FLAGS)(System.Math.Max(thumbnailSize.Width, thumbnailSize.Height) << 16);
        }
      }
      else if (options != null)
        flags = options.GetFlags(fif);
      
      return flags;
    }

    /// <summary>
    /// Maps bits per pixel to a channel depth and a pixel stride in bytes: 24 and 32 give Bpp8 with
    /// 3 and 4, 48 and 64 give Bpp16 with 6 and 8, and 96 gives Bpp32 with 12. Any other value,
    /// such as 128, gives Undefined with stride 0, which the decode core treats as an error.
    /// </summary>
    private static BitDepth GetBitDepth(UInt32 bpp, out Int32 pitch)
    {
      if (bpp == 24)
      {
        pitch = 3;
        return BitDepth.Bpp8;
      }
      if (bpp == 32)
      {
        pitch = 4;
        return BitDepth.Bpp8;
      }
      if (bpp == 48)
      {
        pitch = 6;
        return BitDepth.Bpp16;
      }
      if (bpp == 64)
      {
        pitch = 8;
        return BitDepth.Bpp16;
      }
      if (bpp == 96)
      {
        pitch = 12;
        return BitDepth.Bpp32;
      }

      pitch = 0;
      return BitDepth.Undefined;
    }

    /// <summary>
    /// Builds a native bitmap at the requested output depth from the Picture planes and passes it
    /// to the private Encode, which saves and frees it. Bpp8 output is 24-bit BGR, Bpp16 is
    /// FIT_RGB16 at 48 bpp and Bpp32 is FIT_RGBF at 96 bpp. Picture row y goes to scanline (height
    /// - 1) - y, mirroring Decode.
    /// </summary>
    unsafe internal override void Encode(
      Picture picture, Stream stream, SupportedImageFormat format, BitDepth bitDepth, PictureSaveOptions options)
    {
      Checks.CheckNotNull(picture, "picture");
      Checks.CheckNotNull(stream, "stream");
      Checks.CheckTrue(stream.CanWrite, "stream.CanWrite");

      // The target format must appear in the cached list with the Write flag. Since a Format can
      // be listed twice (raw and non-raw variants), the first writable match is enough.
      Boolean isFormatSupported = false;
      foreach (ExtensionItem extensionItem in SupportedExtensionItems)
      {
        if (extensionItem.Format == format && (extensionItem.CodecSupport & CodecSupport.Write) == CodecSupport.Write)
        {
          isFormatSupported = true;
          break;
        }
      }
      if (!isFormatSupported)
        throw new PictureException(String.Format(FreeImageCodec.MessageErrorEncodingToFormatNotSupported, format));

      // bitDepth and options are checked only after the format test, so an unsupported format is
      // reported first even when these are also invalid.
      Checks.CheckNotEqual(bitDepth, BitDepth.Undefined, "bitDepth",
        "BitDepth.Undefined");
      Checks.CheckNotNull(options, "options");

      // Picture sizes:
      Int32 width = picture.Width, height = picture.Height;

      // Color indexes:
      Int32 x = 0, y = 0, i = 0, j = 0, k = 0;
      // i, j and k pick the source plane for red, green and blue. A one-component picture sets all
      // three to plane 0, copying each gray value into all three channels; three components map in
      // order, and any other count throws ApplicationException.
      switch (ColorManagement.ColorSpaceTransform.GetColorComponents(picture.ColorSpace))
      {
        case ColorComponents.One: i = 0; j = 0; k = 0; break;
        case ColorComponents.Three: i = 0; j = 1; k = 2; break;
        default: throw new ApplicationException(
          String.Format("Unsupported color components: '{0}'",
          ColorManagement.ColorSpaceTransform.GetColorComponents(picture.ColorSpace)));
      }

      FreeImageAPI.FIBITMAP dib = FreeImageAPI.FIBITMAP.Zero;
      Byte* scanline = (Byte*)(IntPtr.Zero).ToPointer();
      switch (picture.BitDepth)
      {
        case BitDepth.Bpp8:
          Byte[, ,] data8 = picture.Data8;
          switch (bitDepth)
          {
            case BitDepth.Bpp8:
              // The 24-bit bitmap takes red at offset 2 and blue at 0, matching FreeImage's BGR
              // layout.
              dib = FreeImageAPI.FreeImage.Allocate(width, height, 24, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  *(scanline + 2) = data8[i, y, x];
                  *(scanline + 1) = data8[j, y, x];
                  *(scanline + 0) = data8[k, y, x];
                  scanline += 3;
                }
              }
              break;
            case BitDepth.Bpp16:
              // Each 8-bit value becomes the high byte of a 16-bit word with a zero low byte, e.g.
              // 200 becomes 0xC800 (51200); words are stored little-endian, red first.
              dib = FreeImageAPI.FreeImage.AllocateT(FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGB16, width, height, 48, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  *(scanline + 1) = data8[i, y, x];
                  *(scanline + 0) = 0;
                  *(scanline + 3) = data8[j, y, x];
                  *(scanline + 2) = 0;
                  *(scanline + 5) = data8[k, y, x];
                  *(scanline + 4) = 0;
                  scanline += 6;
                }
              }
              break;
            case BitDepth.Bpp32:
              // Each value is turned into a double by GetValue64Floating and narrowed to Single.
              // Its four BitConverter bytes are copied in order, red at offset 0, green at 4 and
              // blue at 8.
              dib = FreeImageAPI.FreeImage.AllocateT(FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGBF, width, height, 96, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  Byte[] channel1 = BitConverter.GetBytes((Single)Picture.GetValue64Floating(data8[i, y, x]));
                  Byte[] channel2 = BitConverter.GetBytes((Single)Picture.GetValue64Floating(data8[j, y, x]));
                  Byte[] channel3 = BitConverter.GetBytes((Single)Picture.GetValue64Floating(data8[k, y, x]));
                  *(scanline + 0) = channel1[0];
                  *(scanline + 1) = channel1[1];
                  *(scanline + 2) = channel1[2];
                  *(scanline + 3) = channel1[3];
                  *(scanline + 4) = channel2[0];
                  *(scanline + 5) = channel2[1];
                  *(scanline + 6) = channel2[2];
                  *(scanline + 7) = channel2[3];
                  *(scanline + 8) = channel3[0];
                  *(scanline + 9) = channel3[1];
                  *(scanline + 10) = channel3[2];
                  *(scanline + 11) = channel3[3];
                  scanline += 12;
                }
              }
              break;
          }
          break;
        case BitDepth.Bpp16:
          UInt16[, ,] data16 = picture.Data16;
          switch (bitDepth)
          {
            case BitDepth.Bpp8:
              // Same BGR layout, written blue first; each 16-bit value is reduced with GetValue8.
              dib = FreeImageAPI.FreeImage.Allocate(width, height, 24, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  *(scanline + 0) = Picture.GetValue8(data16[k, y, x]);
                  *(scanline + 1) = Picture.GetValue8(data16[j, y, x]);
                  *(scanline + 2) = Picture.GetValue8(data16[i, y, x]);
                  scanline += 3;
                }
              }
              break;
            case BitDepth.Bpp16:
              // Each 16-bit value is split and stored little-endian, so 0x1234 writes 0x34 then
              // 0x12.
              dib = FreeImageAPI.FreeImage.AllocateT(FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGB16, width, height, 48, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  *(scanline + 1) = (Byte)(data16[i, y, x] >> 8);
                  *(scanline + 0) = (Byte)(data16[i, y, x] & 0xFF);
                  *(scanline + 3) = (Byte)(data16[j, y, x] >> 8);
                  *(scanline + 2) = (Byte)(data16[j, y, x] & 0xFF);
                  *(scanline + 5) = (Byte)(data16[k, y, x] >> 8);
                  *(scanline + 4) = (Byte)(data16[k, y, x] & 0xFF);
                  scanline += 6;
                }
              }
              break;
            case BitDepth.Bpp32:
              dib = FreeImageAPI.FreeImage.AllocateT(FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGBF, width, height, 96, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  Byte[] channel1 = BitConverter.GetBytes((Single)Picture.GetValue64Floating(data16[i, y, x]));
                  Byte[] channel2 = BitConverter.GetBytes((Single)Picture.GetValue64Floating(data16[j, y, x]));
                  Byte[] channel3 = BitConverter.GetBytes((Single)Picture.GetValue64Floating(data16[k, y, x]));
                  *(scanline + 0) = channel1[0];
                  *(scanline + 1) = channel1[1];
                  *(scanline + 2) = channel1[2];
                  *(scanline + 3) = channel1[3];
                  *(scanline + 4) = channel2[0];
                  *(scanline + 5) = channel2[1];
                  *(scanline + 6) = channel2[2];
                  *(scanline + 7) = channel2[3];
                  *(scanline + 8) = channel3[0];
                  *(scanline + 9) = channel3[1];
                  *(scanline + 10) = channel3[2];
                  *(scanline + 11) = channel3[3];
                  scanline += 12;
                }
              }
              break;
          }
          break;
        case BitDepth.Bpp32:
          UInt32[, ,] data32 = picture.Data32;
          switch (bitDepth)
          {
            case BitDepth.Bpp8:
              dib = FreeImageAPI.FreeImage.Allocate(width, height, 24, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  *(scanline + 2) = Picture.GetValue8(data32[i, y, x]);
                  *(scanline + 1) = Picture.GetValue8(data32[j, y, x]);
                  *(scanline + 0) = Picture.GetValue8(data32[k, y, x]);
                  scanline += 3;
                }
              }
              break;
            case BitDepth.Bpp16:
              // Values are first reduced to 16 bits with GetValue16, then split into little-endian
              // bytes.
              dib = FreeImageAPI.FreeImage.AllocateT(FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGB16, width, height, 48, 0, 0, 0);

              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  UInt16 channel1 = Picture.GetValue16(data32[i, y, x]);
                  UInt16 channel2 = Picture.GetValue16(data32[j, y, x]);
                  UInt16 channel3 = Picture.GetValue16(data32[k, y, x]);
                  *(scanline + 0) = (Byte)(channel1 & 0xFF);
                  *(scanline + 1) = (Byte)(channel1 >> 8);
                  *(scanline + 2) = (Byte)(channel2 & 0xFF);
                  *(scanline + 3) = (Byte)(channel2 >> 8);
                  *(scanline + 4) = (Byte)(channel3 & 0xFF);
                  *(scanline + 5) = (Byte)(channel3 >> 8);
                  scanline += 6;
                }
              }
              break;
            case BitDepth.Bpp32:
              dib = FreeImageAPI.FreeImage.AllocateT(FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGBF, width, height, 96, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  Byte[] channel1 = BitConverter.GetBytes((Single)Picture.GetValue64Floating(data32[i, y, x]));
                  Byte[] channel2 = BitConverter.GetBytes((Single)Picture.GetValue64Floating(data32[j, y, x]));
                  Byte[] channel3 = BitConverter.GetBytes((Single)Picture.GetValue64Floating(data32[k, y, x]));
                  *(scanline + 0) = channel1[0];
                  *(scanline + 1) = channel1[1];
                  *(scanline + 2) = channel1[2];
                  *(scanline + 3) = channel1[3];
                  *(scanline + 4) = channel2[0];
                  *(scanline + 5) = channel2[1];
                  *(scanline + 6) = channel2[2];
                  *(scanline + 7) = channel2[3];
                  *(scanline + 8) = channel3[0];
                  *(scanline + 9) = channel3[1];
                  *(scanline + 10) = channel3[2];
                  *(scanline + 11) = channel3[3];
                  scanline += 12;
                }
              }
              break;
          }
          break;
        case BitDepth.Bpp64Floating:
          Double[, ,] data64Floating = picture.Data64Floating;
          switch (bitDepth)
          {
            case BitDepth.Bpp8:
              dib = FreeImageAPI.FreeImage.Allocate(width, height, 24, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  *(scanline + 2) = Picture.GetValue8(data64Floating[i, y, x]);
                  *(scanline + 1) = Picture.GetValue8(data64Floating[j, y, x]);
                  *(scanline + 0) = Picture.GetValue8(data64Floating[k, y, x]);
                  scanline += 3;
                }
              }
              break;
            case BitDepth.Bpp16:
              dib = FreeImageAPI.FreeImage.AllocateT(FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGB16, width, height, 48, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  UInt16 channel1 = Picture.GetValue16(data64Floating[i, y, x]);
                  UInt16 channel2 = Picture.GetValue16(data64Floating[j, y, x]);
                  UInt16 channel3 = Picture.GetValue16(data64Floating[k, y, x]);
                  *(scanline + 0) = (Byte)(channel1 & 0xFF);
                  *(scanline + 1) = (Byte)(channel1 >> 8);
                  *(scanline + 2) = (Byte)(channel2 & 0xFF);
                  *(scanline + 3) = (Byte)(channel2 >> 8);
                  *(scanline + 4) = (Byte)(channel3 & 0xFF);
                  *(scanline + 5) = (Byte)(channel3 >> 8);
                  scanline += 6;
                }
              }
              break;
            case BitDepth.Bpp32:
              dib = FreeImageAPI.FreeImage.AllocateT(FreeImageAPI.FREE_IMAGE_TYPE.FIT_RGBF, width, height, 96, 0, 0, 0);
              for (y = 0; y < height; y++)
              {
                scanline = (Byte*)FreeImageAPI.FreeImage.GetScanLine(dib, (height - 1) - y).ToPointer();
                for (x = 0; x < width; x++)
                {
                  // Doubles are narrowed straight to Single with no clamping or scaling, so values
                  // outside 0..1 are written as they are.
                  Byte[] channel1 = BitConverter.GetBytes((Single)data64Floating[i, y, x]);
                  Byte[] channel2 = BitConverter.GetBytes((Single)data64Floating[j, y, x]);
                  Byte[] channel3 = BitConverter.GetBytes((Single)data64Floating[k, y, x]);
                  *(scanline + 0) = channel1[0];
                  *(scanline + 1) = channel1[1];
                  *(scanline + 2) = channel1[2];
                  *(scanline + 3) = channel1[3];
                  *(scanline + 4) = channel2[0];
                  *(scanline + 5) = channel2[1];
                  *(scanline + 6) = channel2[2];
                  *(scanline + 7) = channel2[3];
                  *(scanline + 8) = channel3[0];
                  *(scanline + 9) = channel3[1];
                  *(scanline + 10) = channel3[2];
                  *(scanline + 11) = channel3[3];
                  scanline += 12;
                }
              }
              break;
          }
          break;
      }

      // The Picture's resolution travels with the bitmap, and ownership of dib passes to the
      // private Encode.
      Encode(format, dib, stream, picture.Resolution, options);
    }

    /// <summary>
    /// Sets the density, picks save flags and writes the bitmap. A direct stream save is tried
    /// first, and only if it returns false is the image saved to a temporary file whose bytes are
    /// copied into the stream; dib is unloaded after either path.
    /// </summary>
    private void Encode(SupportedImageFormat format, FreeImageAPI.FIBITMAP dib,
      Stream stream, Double resolution, PictureSaveOptions options)
    {
      // Format:
      FreeImageAPI.FREE_IMAGE_FORMAT freeImageFormat = GetFreeImageFormat(format);

      // Resolution:
      UInt32 resolutionDpm = Convert.ToUInt32(Conversions.ConvertPrintResolution(resolution,
        ResolutionUnit.DotsPerInch, ResolutionUnit.DotsPerMeter));
      // Picture resolution is in dots per inch while FreeImage stores dots per meter on both axes;
      // Convert.ToUInt32 above rounds the converted value to the nearest integer and throws
      // OverflowException for negative results.
      FreeImageAPI.FreeImage.SetDotsPerMeterX(dib, resolutionDpm);
      FreeImageAPI.FreeImage.SetDotsPerMeterY(dib, resolutionDpm);

      // Options:
      FreeImageAPI.FREE_IMAGE_SAVE_FLAGS flags = options == null ?
        FreeImageAPI.FREE_IMAGE_SAVE_FLAGS.DEFAULT : options.GetFlags(freeImageFormat);

      // Encode:
      Boolean returnValue = FreeImageAPI.FreeImage.SaveToStream(dib, stream, freeImageFormat, flags);
      
      // Hack: As FreeImage doesn't support T2K encoding to Stream callback-based stream, 
      // invoking encoding with code "temporary file -> its byte content -> Stream".
      if (!returnValue)
      {
        String tempFilePath;
        try
        {
          // GetTempFileName creates an empty file with a unique name; an IOException from it is
          // rethrown as PictureException with the original inside.
          tempFilePath = Path.GetTempFileName();
        }
        catch (IOException ex)
        {
          throw new PictureException(MessageErrorUnableEncode, ex);
        }

        // The save overwrites that empty file, and its bytes are copied to the caller's stream
        // only when the save succeeds.
        returnValue = FreeImageAPI.FreeImage.Save(freeImageFormat, dib, tempFilePath, flags);

        if (returnValue)
        {
          using (FileStream tempFileStream =
            new FileStream(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
          {
            IOUtils.CopyStream(tempFileStream, stream);
            tempFileStream.Close();
          }
        }

        try
        {
          // The temporary file is deleted whether or not the save worked; a delete failure becomes
          // PictureException even if the image was already copied to the stream.
          File.Delete(tempFilePath);
        }
        catch (IOException ex)
        {
          throw new PictureException(MessageErrorUnableEncode, ex);
        }
        catch (NotSupportedException ex)
        {
          throw new PictureException(MessageErrorUnableEncode, ex);
        }
        catch (UnauthorizedAccessException ex)
        {
          throw new PictureException(MessageErrorUnableEncode, ex);
        }
      }

      // Freed before the result check, so the bitmap is released whether the save returned true or
      // false.
      FreeImageAPI.FreeImage.Unload(dib);

      // Check for error:
      if (!returnValue)
        throw new PictureException(MessageErrorUnableEncode);
    }

    /// <summary>
    /// Bisects the encoder quality, aiming at the highest quality whose encoded size stays within
    /// projectedFileSize. Each probe re-encodes the whole picture into a fresh MemoryStream through
    /// Encode, so every step costs one full encode. The returned stream is rewound and belongs to
    /// the caller.
    /// </summary>
    internal override Stream Optimize(Picture picture, SupportedImageFormat format, BitDepth bitDepth,
      Int64 projectedFileSize, Int16 minimumQuality, Int16 maximumQuality)
    {
      Checks.CheckNotNull(picture, "picture");
      Checks.CheckNotEqual(format, SupportedImageFormat.Unknown, "format",
        "SupportedImageFormat.Unknown");
      Checks.CheckNotEqual(bitDepth, BitDepth.Undefined, "bitDepth",
        "BitDepth.Undefined");
      // projectedFileSize must be at least 1 byte, and both quality limits must lie in 0..100.
      Checks.CheckBounds(projectedFileSize, 1, Int64.MaxValue, "projectedFileSize");
      Checks.CheckBounds(minimumQuality, (Int16)0, (Int16)100, "minimumQuality");
      Checks.CheckBounds(maximumQuality, (Int16)0, (Int16)100, "maximumQuality");
      // Inverted limits aren't an error: maximumQuality is raised to minimumQuality, leaving a
      // single value to try.
      if (minimumQuality > maximumQuality)
        maximumQuality = minimumQuality;

      // Storing input parameters into local variables and converting them to FreeImage quality flags:
      Int32 minimumQualityFi, maximumQualityFi;
      // Worked values for the scaling below: 0 gives 1, 50 gives 256.5, which Math.Round takes to
      // 256 (ties go to even), and 100 gives 512.
      if (format == SupportedImageFormat.J2K || format == SupportedImageFormat.Jp2)
      {
        // Formulae for conversion from 1-100 to 1-512:  y = [x * (512 - 1) / 100] + 1:
        minimumQualityFi = (Int32)System.Math.Round(((Double)minimumQuality * 5.11) + 1);
        maximumQualityFi = (Int32)System.Math.Round(((Double)maximumQuality * 5.11) + 1);
      }
      else if (format == SupportedImageFormat.Jpeg)
      {
        // JPEG quality flags range is 1-100:
        minimumQualityFi = minimumQuality;
        maximumQualityFi = maximumQuality;
      }
      else
        throw new ArgumentException(String.Format("Unsupported format for optimization: '{0}'",
          format));

      // One options object is reused across attempts; each pass changes only the quality property
      // for the target format.
      PictureSaveOptions options = new PictureSaveOptions();

      // Storing result:
      MemoryStream result = null;
      do
      {
        // Freeing previous attempt stream:
        if (result != null)
        {
          // Before each new attempt the previous stream is disposed, so only the last encoding
          // survives the loop.
          result.Close();
          result.Dispose();
        }

        // The probe is the midpoint rounded down by the shift, e.g. bounds 10 and 90 give 50.
        Int32 imageCompression = (minimumQualityFi + maximumQualityFi) >> 1;
        switch (format)
        {
          case SupportedImageFormat.J2K:
            options.Jpeg2000J2kQuality = (UInt16)imageCompression;
            break;
          case SupportedImageFormat.Jp2:
            options.Jpeg2000Jp2Quality = (UInt16)imageCompression;
            break;
          case SupportedImageFormat.Jpeg:
            options.JpegQuality = (UInt16)imageCompression;
            break;
        }
        result = new MemoryStream();
        Encode(picture, result, format, bitDepth, options);
        // An oversized result lowers the upper bound to the probe, and a fitting one raises the
        // lower bound. For JPEG 10..90: 50 too big, 30 fits, 40 too big, 35 fits, 37 fits, 38 too
        // big; with bounds 37..38 and an oversized result one more pass at 37 fits and ends the
        // loop. If even minimumQuality is too big, the bounds meet there and that oversized stream
        // is returned.
        if (result.Length > projectedFileSize)
          maximumQualityFi = imageCompression;
        else
          minimumQualityFi = imageCompression;
      } while (System.Math.Abs(maximumQualityFi - minimumQualityFi) > 1 ||
        (result.Length > projectedFileSize && maximumQualityFi > minimumQualityFi));

      // Rewound so the caller reads the final encoding from its start.
      result.Seek(0, SeekOrigin.Begin);
      return result;
    }

    #endregion

    //--------------------------------------------------------------------
  }
}
