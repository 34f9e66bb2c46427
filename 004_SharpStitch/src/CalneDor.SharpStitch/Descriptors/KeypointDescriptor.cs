/*
 * Turns a keypoint in an 8-bit grayscale picture into a descriptor vector. ComputeDescriptor
 * resamples a square patch rotated to the keypoint's orientation with bilinear interpolation and
 * hands it to a subclass, which builds the vector. FromType picks the subclass but does not set
 * Data, which defaults to an IntensityDescriptorData, and Data.PatchSize fixes the patch size.
 */
using System;
using ComponentOwl.Core;
using CalneDor.Core.Pictures;
using MathNet.Numerics;

namespace CalneDor.SharpStitch
{
	public abstract class KeypointDescriptor
	{
		#region Properties

		public KeypointDescriptorData Data
		{
			get
			{
				return _data;
			}
			set
			{
				Checks.CheckNotNull(value, "value");
				_data = value;
			}
		}

		#endregion

		private KeypointDescriptorData _data = new IntensityDescriptorData();
		private Interpolator _interpolator = Interpolator.FromType(InterpolatorType.Bilinear);

		protected KeypointDescriptor()
		{
		}

		public abstract int GetDescriptorSize(int patchSize);

		public static KeypointDescriptor FromType(KeypointDescriptorType type)
		{
			switch (type)
			{
				case KeypointDescriptorType.Intensity:
					return new IntensityDescriptor();

				case KeypointDescriptorType.Gradient:
					return new GradientDescriptor();
			}

			throw new ApplicationException(String.Format(Properties.Resources.ExceptionKeypointDescriptorNotSupportedByTheApplication, type));
		}

		public bool ComputeDescriptor(Picture picture, Keypoint keypoint, out byte[,] patch, out float[] descriptor)
		{
			Checks.CheckNotNull(picture, "picture");
			Checks.CheckEqual(picture.ColorSpace, ColorSpace.Gray, "picture.ColorSpace", "ColorSpace.Gray");
			Checks.CheckEqual(picture.BitDepth, BitDepth.Bpp8, "picture.BitDepth", "BitDepth.Bpp8");
			Checks.CheckNotNull(keypoint, "keypoint");

			int width = picture.Width;
			int height = picture.Height;
			byte[, ,] data8 = picture.Data8;

			int patchSize = _data.PatchSize;
			patch = new byte[patchSize, patchSize];

			// This is half the patch diagonal, so the rotated patch stays inside the picture at
			// any angle; with patch 16 it is about 11.31, so a keypoint at X = 10 is rejected.
			double maxDistance = patchSize / (Math.Sqrt(2));

			Point location = keypoint.Location;

			if (location.X - maxDistance < 0 || location.Y - maxDistance < 0 ||
				location.X + maxDistance >= width || location.Y + maxDistance >= height)
			{
				// On rejection the allocated patch is still returned, but descriptor is null.
				descriptor = null;
				return false;
			}

			double halfPatchSize = patchSize * 0.5;

			double cosOri = Math.Cos(keypoint.Orientation);
			double sinOri = Math.Sin(keypoint.Orientation);

			for (int i = 0; i < patchSize; i++)
			{
				double iF = i - halfPatchSize;

				for (int j = 0; j < patchSize; j++)
				{
					double jF = j - halfPatchSize;

					// At orientation 0 this samples (X + j − 8, Y + i − 8) for patch 16, so rows
					// follow Y and columns follow X.
					double pictureI = jF * cosOri - (iF) * sinOri;
					double pictureJ = jF * sinOri + (iF) * cosOri;

					patch[i, j] = _interpolator.GetValue8(data8, 0, location.X + pictureI, location.Y + pictureJ, width, height);
				}
			}

			descriptor = ComputeDescriptor(patch, _data.PatchSize);
			return true;
		}

		protected abstract float[] ComputeDescriptor(byte[,] patch, int patchSize);
	}
}
