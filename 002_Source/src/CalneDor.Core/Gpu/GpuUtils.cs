/*
 * Declares a Cudafy-translated float array of 16000 elements, 64000 bytes.
 */
using Cudafy;

namespace CalneDor.Core.Gpu
{
	public static class GpuUtils
	{
		public const int ConstantMemoryLimit = 64000;

		[Cudafy]
		public static readonly float[] ConstantArray = new float[ConstantMemoryLimit / 4];
	}
}
