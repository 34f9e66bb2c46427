/*
 * An immutable pair of CUDA grid and block sizes, built by GpuProcessingInfo.GetLaunchInfo. The
 * constructor requires positive x and y and a z of 1 for both sizes, so only one- and
 * two-dimensional layouts are expected.
 */
using Cudafy;

namespace CalneDor.Core.Gpu
{
	public struct GpuLaunchInfo
	{
		private readonly dim3 _blocksPerGrid;

		private readonly dim3 _threadsPerBlock;

		public dim3 BlocksPerGrid
		{
			get
			{
				return _blocksPerGrid;
			}
		}

		public dim3 ThreadsPerBlock
		{
			get
			{
				return _threadsPerBlock;
			}
		}

		public GpuLaunchInfo(dim3 blocksPerGrid, dim3 threadsPerBlock)
		{
			Checks.CheckNotNull(blocksPerGrid);

			Checks.CheckTrue(
				blocksPerGrid.x > 0
				&&
				blocksPerGrid.y > 0
				&&
				blocksPerGrid.z == 1);

			Checks.CheckNotNull(threadsPerBlock);

			Checks.CheckTrue(
				threadsPerBlock.x > 0
				&&
				threadsPerBlock.y > 0
				&&
				threadsPerBlock.z == 1);

			this._blocksPerGrid = blocksPerGrid;

			this._threadsPerBlock = threadsPerBlock;
		}
	}
}
