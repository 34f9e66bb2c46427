/*
 * Turns an oriented patch into a raw intensity vector of patchSize² values in row-major order,
 * optionally scaled to unit length.
 */
using System;
using MathNet.Numerics;

namespace CalneDor.SharpStitch
{
	internal sealed class IntensityDescriptor : KeypointDescriptor
	{
		public override int GetDescriptorSize(int patchSize)
		{
			return patchSize * patchSize;
		}

		protected override float[] ComputeDescriptor(byte[, ] patch, int patchSize)
		{
			// add all pixels into the 1D array

			float[] feature = new float[patchSize * patchSize];

			for (int added = 0, i = 0; i < patchSize; i++)
			{
				for (int j = 0; j < patchSize; j++)
				{
					feature[added++] = patch[i, j];
				}
			}

			// normalize the descriptor

			if (((IntensityDescriptorData)Data).Normalize)
			{
				// Data must be an IntensityDescriptorData here or the cast above throws; a
				// near-zero sum, meaning an all-black patch, is left unscaled.
				float sum = 0;

				foreach (int value in feature)
				{
					sum += value * value;
				}

				if (sum > Precision.DoublePrecision)
				{
					sum = (float)(1 / Math.Sqrt((double)sum));

					for (int i = 0; i < feature.Length; i++)
					{
						feature[i] = feature[i] * sum;
					}
				}
			}

			return feature;
		}
	}
}
