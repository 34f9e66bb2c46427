using ComponentOwl.Core.Jobs;

namespace CalneDor.Core.Imaging.Jobs
{
	/// <summary>
	/// The kernel of a <see cref="ConvolutionJob"/> and how it treats the picture's borders.
	/// </summary>
	public sealed class ConvolutionJobData : IJobData
	{
		private readonly ConvolutionKernel kernel;
		/// <summary>
		/// Clamped borders by default; see Mirror.
		/// </summary>
		private bool mirror = true;

		public ConvolutionKernel Kernel
		{
			get { return kernel; }
		}

		/// <summary>
		/// Gets or sets whether pixels beyond the borders take the nearest border pixel (the default);
		/// otherwise they are left out of the sums.
		/// </summary>
		public bool Mirror
		{
			get { return mirror; }
			set { mirror = value; }
		}

		public object Tag { get; set; }

		public ConvolutionJobData(ConvolutionKernel kernel)
		{
			Checks.CheckNotNull(kernel, "kernel");
			this.kernel = kernel;
		}

		/// <summary>
		/// MemberwiseClone is shallow: the clone shares the same kernel and Tag objects with the
		/// original.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
