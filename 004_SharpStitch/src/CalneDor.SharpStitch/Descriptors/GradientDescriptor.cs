/*
 * Builds a fixed 64-value descriptor from an oriented grayscale patch. It splits the patch
 * interior into a 4×4 grid, sums central-difference gradients in each cell, and scales the result
 * to unit length.
 */
using System;
using MathNet.Numerics;

namespace CalneDor.SharpStitch
{
	internal sealed class GradientDescriptor : KeypointDescriptor
	{
		const int subregions1 = 4;
		const int subregionElements = 4;

		public override int GetDescriptorSize(int patchSize)
		{
			// The size ignores patchSize: 4 subregions per side, squared, times 4 values each, is
			// always 64.
			return subregionElements * subregions1 * subregions1;
		}

		protected override float[] ComputeDescriptor(byte[, ] patch, int patchSize)
		{
			// compute the subregion size

			int subregionSize = (patchSize - 2) / subregions1;

			// initialize the feature

			float[] feature = new float[GetDescriptorSize(patchSize)];

			int added = 0;

			// loop over subregions 

			for (int subI = 0; subI < subregions1; subI++)
			{
				// A one-pixel border is left so the i±1 and j±1 reads stay inside the patch. With
				// the default 18, cells are 4 wide and span rows 1 to 16, and any remainder from
				// the division is left unused.
				int subI0 = 1 + subI * subregionSize;
				int subI1 = subI0 + subregionSize;

				for (int subJ = 0; subJ < subregions1; subJ++)
				{
					int subJ0 = 1 + subJ * subregionSize;
					int subJ1 = subJ0 + subregionSize;

					int gradX = 0;
					int gradY = 0;

					int absGradX = 0;
					int absGradY = 0;

					// compute the accumulated x-gradient and y-gradient for the current subregion

					for (int i = subI0; i < subI1; i++)
					{
						for (int j = subJ0; j < subJ1; j++)
						{
							int currGradX = patch[i, j + 1] - patch[i, j - 1];
							int currGradY = patch[i + 1, j] - patch[i - 1, j];

							gradX += currGradX;
							gradY += currGradY;

							absGradX += Math.Abs(currGradX);
							absGradY += Math.Abs(currGradY);
						}
					}

					// Each cell adds its values in the order x sum, y sum, absolute x sum,
					// absolute y sum, with cells in row-major order.
					feature[added++] = gradX;

					feature[added++] = gradY;

					feature[added++] = absGradX;

					feature[added++] = absGradY;
				}
			}

			// normalize the descriptor

			float sum = 0;

			foreach (int value in feature)
			{
				sum += value * value;
			}

			// A flat patch gives all-zero gradients and a zero sum, so it is returned as all zeros
			// instead of being divided by zero.
			if (sum > Precision.DoublePrecision)
			{
				sum = (float)(1 / Math.Sqrt((double)sum));

				for (int i = 0; i < feature.Length; i++)
				{
					feature[i] = feature[i] * sum;
				}
			}

			return feature;
		}
	}
}
