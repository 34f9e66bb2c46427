namespace CalneDor.Core.Imaging.Commands
{
	/// <summary>
	/// The scale at which a job renders a preview, or none (<see cref="Empty"/>).
	/// </summary>
	public struct PreviewSize
	{
		/// <summary>
		/// The default value has scale 0. The constructor rejects 0, so only Empty reads as empty.
		/// </summary>
		public static readonly PreviewSize Empty = new PreviewSize();

		private readonly float size;

		/// <summary>
		/// Gets the scale of the preview to the full-size result.
		/// </summary>
		public float Size
		{
			get { return size; }
		}

		public bool IsEmpty
		{
			get { return size == 0f; }
		}

		public PreviewSize(double scale)
		{
			Checks.CheckDouble(scale, "scale");
			Checks.CheckTrue(scale > 0, "The preview scale must be positive.");
			size = (float)scale;
		}
	}
}
