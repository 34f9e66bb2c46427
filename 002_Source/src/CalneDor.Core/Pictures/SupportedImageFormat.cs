/*
 * Image formats numbered from Bmp (0) to Xpm (30), followed by Emf, Wmf and Hdp, with Unknown last
 * at 34.
 */
namespace CalneDor.Core.Pictures
{
	public enum SupportedImageFormat
	{
		Bmp,
		Cut,
		Dds,
		Exr,
		FaxG3,
		Gif,
		Hdr,
		Iff,
		J2K,
		Jng,
		Jp2,
		Jpeg,
		Koala,
		Mng,
		Pbm,
		Pcd,
		Pcx,
		Pfm,
		Pgm,
		Pict,
		Png,
		Ppm,
		Psd,
		Ras,
		Raw,
		Sgi,
		Targa,
		Tiff,
		Wbmp,
		Xbm,
		Xpm,

		Emf,
		Wmf,
		Hdp,

		Unknown
	}
}
