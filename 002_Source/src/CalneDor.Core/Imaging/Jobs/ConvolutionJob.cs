using System;
using ComponentOwl.Core.Jobs;
using CalneDor.Core.Imaging.Commands;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Imaging.Jobs
{
	/// <summary>
	/// Convolves the first input picture with the kernel of its <see cref="ConvolutionJobData"/> into the
	/// first output picture, or into a new one when there is no output yet.
	/// </summary>
	public abstract class ConvolutionJob : PictureJob
	{
		/// <summary>
		/// Maps a method to its job; a value the switch does not know throws rather than yielding
		/// null.
		/// </summary>
		public static ConvolutionJob FromConvolutionMethod(ConvolutionMethod method)
		{
			switch (method)
			{
				case ConvolutionMethod.Spatial1D: return new Spatial1DConvolutionJob();
				case ConvolutionMethod.Spatial2D: return new Spatial2DConvolutionJob();
				default: throw new ArgumentException(string.Format("Unknown convolution method '{0}'.", method), "method");
			}
		}

		/// <summary>
		/// Gets the bytes the job needs beyond its input and output for a picture of this kind.
		/// </summary>
		public abstract long GetMemoryCost(IJobData jobData, ColorSpace colorSpace, BitDepth bitDepth, int width, int height);

		protected abstract void ConvolveMask(Picture pictureInput, ConvolutionKernel kernel, ref Picture pictureOutput);

		protected abstract void ConvolveMirror(Picture pictureInput, ConvolutionKernel kernel, ref Picture pictureOutput);

		protected override void RunProcessing()
		{
			Checks.CheckType(EventArgs.Data, typeof(ConvolutionJobData), "EventArgs.Data");
			Checks.CheckCollection(InputItems, "InputItems");
			ConvolutionJobData data = (ConvolutionJobData)EventArgs.Data;
			Picture input = InputItems[0].Picture;
			Checks.CheckNotNull(input, "InputItems[0].Picture");
			// With no output item the job makes its own picture of the input's kind and adds it at
			// the end; a supplied output is filled in place and not added again.
			bool created = OutputItems.Count == 0;
			Picture output = created
				? new Picture(input.ColorSpace, input.BitDepth, input.Width, input.Height, input.Resolution, input.Format)
				: OutputItems[0].Picture;
			// Colour space is not compared. Only size, plane count and bit depth are, and these
			// are what the convolution loops index by.
			Checks.CheckTrue(output.Size == input.Size && output.Planes == input.Planes && output.BitDepth == input.BitDepth,
				"The output picture must be like the input one.");
			if (data.Mirror)
				ConvolveMirror(input, data.Kernel, ref output);
			else
				ConvolveMask(input, data.Kernel, ref output);
			if (created)
				OutputItems.Add(new PictureItem(output));
		}
	}
}
