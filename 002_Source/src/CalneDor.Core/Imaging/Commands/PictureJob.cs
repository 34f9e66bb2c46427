using System;
using System.Drawing;
using ComponentOwl.Core.Jobs;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Imaging.Commands
{
	/// <summary>
	/// A job that turns input picture items into output ones. The inputs may be browser items only,
	/// whose pictures the job loads itself. Disposing the job disposes its output pictures.
	/// </summary>
	public abstract class PictureJob : Job, IDisposable
	{
		private ReadOnlyPictureItemCollection inputItems = new ReadOnlyPictureItemCollection(new PictureItem[0]);
		private PictureItemCollection outputItems = new PictureItemCollection();

		/// <summary>
		/// Asks the caller at which scale to render a preview of the specified full size.
		/// </summary>
		public event GetPreviewSizeDelegate GetPreviewSize;

		public ReadOnlyPictureItemCollection InputItems
		{
			get { return inputItems; }
			set
			{
				Checks.CheckNotNull(value, "value");
				// Inputs and outputs cannot be swapped while the job runs.
				Checks.CheckFalse(IsRunning, "IsRunning");
				inputItems = value;
			}
		}

		public PictureItemCollection OutputItems
		{
			get { return outputItems; }
			set
			{
				Checks.CheckNotNull(value, "value");
				Checks.CheckFalse(IsRunning, "IsRunning");
				// The previous outputs are replaced without being disposed.
				outputItems = value;
			}
		}

		protected PictureJob()
		{
		}

		protected PictureJob(ShowProgressEventArgs e)
			: base(e)
		{
		}

		/// <summary>
		/// Sealed, so subclasses put their work in RunProcessing.
		/// </summary>
		protected sealed override void Run()
		{
			RunProcessing();
		}

		protected abstract void RunProcessing();

		public void ClearInputItems(bool dispose)
		{
			if (dispose)
				new PictureItemCollection(inputItems).Dispose();
			inputItems = new ReadOnlyPictureItemCollection(new PictureItem[0]);
		}

		public void ClearOutputItems(bool dispose)
		{
			if (dispose)
				outputItems.Dispose();
			outputItems = new PictureItemCollection();
		}

		/// <summary>
		/// Makes the picture the only output, disposing the previous outputs.
		/// </summary>
		protected void SetOutputPicture(Picture picture)
		{
			Checks.CheckNotNull(picture, "picture");
			ClearOutputItems(true);
			outputItems.Add(new PictureItem(picture));
		}

		/// <summary>
		/// Asks the <see cref="GetPreviewSize"/> handler for a preview scale; <see cref="PreviewSize.Empty"/> without one.
		/// </summary>
		protected PreviewSize PerformGetPreviewSize(Size size)
		{
			// A local copy keeps the handler from becoming null between the check and the call.
			GetPreviewSizeDelegate handler = GetPreviewSize;
			return handler != null ? handler(size) : PreviewSize.Empty;
		}

		public void Dispose()
		{
			ClearOutputItems(true);
			// Input pictures are left to whoever supplied them. Only the job's outputs are
			// disposed.
			ClearInputItems(false);
		}
	}
}
