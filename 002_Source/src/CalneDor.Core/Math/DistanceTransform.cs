namespace CalneDor.Core.Math
{
	/// <summary>
	/// The squared Euclidean distance transform of sampled 1-D functions (Felzenszwalb and Huttenlocher):
	/// output[q] = min over p of ((q - p)² + input[p]), in linear time by the lower envelope of parabolas.
	/// Run along the rows and then the columns of a picture it gives 2-D squared distances.
	/// </summary>
	public sealed class DistanceTransform
	{
		private readonly int count;
		private readonly int[] vertices;
		private readonly float[] boundaries;

		/// <summary>
		/// Every call reuses the scratch arrays, so one instance must not transform two inputs at
		/// once.
		/// </summary>
		public DistanceTransform(int count)
		{
			Checks.CheckTrue(count > 0, "count > 0");
			this.count = count;
			vertices = new int[count];
			boundaries = new float[count + 1];
		}

		/// <summary>
		/// Reads the first count inputs. Output is reused when it is long enough and replaced
		/// otherwise. Example: input {0, 5, 0} gives {0, 1, 0}.
		/// </summary>
		public void Transform(float[] input, ref float[] output)
		{
			Checks.CheckTrue(input != null && input.Length >= count, "input");
			if (output == null || output.Length < count)
				output = new float[count];
			int k = 0;
			vertices[0] = 0;
			// Infinite outer boundaries keep k inside the envelope, because for finite input s is
			// never at or below negative infinity.
			boundaries[0] = float.NegativeInfinity;
			boundaries[1] = float.PositiveInfinity;
			for (int q = 1; q < count; q++)
			{
				float s = Intersection(input, q, vertices[k]);
				while (s <= boundaries[k])
				{
					k--;
					s = Intersection(input, q, vertices[k]);
				}
				k++;
				vertices[k] = q;
				boundaries[k] = s;
				boundaries[k + 1] = float.PositiveInfinity;
			}
			k = 0;
			for (int q = 0; q < count; q++)
			{
				while (boundaries[k + 1] < q)
					k++;
				float d = q - vertices[k];
				output[q] = d * d + input[vertices[k]];
			}
		}

		/// <summary>
		/// Where the parabolas rooted at p and q meet.
		/// </summary>
		private static float Intersection(float[] f, int q, int p)
		{
			// p is always below q here, so the divisor is never zero.
			return ((f[q] + (float)q * q) - (f[p] + (float)p * p)) / (2f * (q - p));
		}
	}
}
