namespace CalneDor.Core.Pictures.ColorManagement
{
	/// <summary>
	/// The three components of a color; wider than a channel so that conversions may overshoot it.
	/// </summary>
	public sealed class ColorVector8
	{
		/// <summary>
		/// A short covers every byte channel value from 0 to 255 and also leaves room for negative
		/// or larger intermediate results of a conversion.
		/// </summary>
		public short V1, V2, V3;
	}

	/// <summary>
	/// The three components of a color; wider than a channel so that conversions may overshoot it.
	/// </summary>
	public sealed class ColorVector16
	{
		public int V1, V2, V3;
	}

	/// <summary>
	/// The three components of a color; wider than a channel so that conversions may overshoot it.
	/// </summary>
	public sealed class ColorVector32
	{
		public long V1, V2, V3;
	}

	/// <summary>
	/// The three components of a color; wider than a channel so that conversions may overshoot it.
	/// </summary>
	public sealed class ColorVector64Floating
	{
		public double V1, V2, V3;
	}
}
