using System;
using Cudafy;
using CalneDor.Core.Jobs;

namespace CalneDor.Core.Gpu
{
	/// <summary>
	/// Says whether work runs on the GPU and on which device. Equality compares the modes, the
	/// device and GpuInput.
	/// </summary>
	public sealed class GpuProcessingInfo : IEquatable<GpuProcessingInfo>
	{
		public const int DefaultThreadsPerBlock = 16;

		private const int DefaultMemoryPerBlock = 32 * 1024;

		private const int MinMemoryPerBlock = 1024;

		private const byte DefaultMemoryPerKernel = 32;

		private const bool DefaultUse2NThreads = false;

		private const int WarpSize = 32;

		private readonly ProcessingModes _processingModes;

		private readonly GpuDevice _gpuDevice;

		private readonly bool _gpuInput;

		/// <summary>
		/// Empty has no device, so both UseGpu and ConvertInput are false for it.
		/// </summary>
		public static readonly GpuProcessingInfo Empty =
			new GpuProcessingInfo(ProcessingModes.None, null);

		public bool ConvertInput
		{
			get
			{
				// Input needs converting only when the GPU is used and the data is not already on
				// it.
				return !GpuInput && UseGpu;
			}
		}

		public ProcessingModes ProcessingModes
		{
			get
			{
				return _processingModes;
			}
		}

		public GpuDevice Device
		{
			get
			{
				return _gpuDevice;
			}
		}

		public bool GpuInput
		{
			get
			{
				return _gpuInput;
			}
		}

		public bool IsEmpty
		{
			get
			{
				return Equals(Empty);
			}
		}

		public bool UseGpu
		{
			get
			{
				return Device != null;
			}
		}

		public GpuProcessingInfo(
			ProcessingModes processingModes,
			GpuDevice device,
			bool gpuInput = false)
		{
			// The Gpu and Mixed modes need a device. Other modes may still carry one, and then
			// UseGpu is true.
			if ((processingModes & (ProcessingModes.Gpu | ProcessingModes.Mixed)) != 0)
			{
				Checks.CheckNotNull(device);
			}

			// GpuInput means the data is already on a device, so it needs a device to be set.
			Checks.CheckFalse(gpuInput && device == null);

			_processingModes = processingModes;

			_gpuDevice = device;

			_gpuInput = gpuInput;
		}

		public override bool Equals(object obj)
		{
			if (obj is GpuProcessingInfo)
			{
				return Equals((GpuProcessingInfo)obj);
			}

			return false;
		}

		public override int GetHashCode()
		{
			return ProcessingModes.GetHashCode();
		}

		/// <summary>
		/// Retrieves the GPU device launch configuration to apply to kernel invocations.
		/// </summary>
		/// <param name="size">
		/// Total number of parallel threads to be processed.
		/// </param>
		/// <returns>
		/// A GPU device launch configuration.
		/// </returns>
		/// <remarks>
		/// The number of threads per block is set at MIN(256, <paramref name="size"/> rounded up to a multiple of 32).
		/// </remarks>
		public GpuLaunchInfo GetLaunchInfo(int size)
		{
			Checks.CheckTrue(size > 0);

			int blocks;

			int threadsPerBlock;

			// Below 256, one block is sized to the smallest multiple of 32 that covers size. For
			// example, size 70 gives GetBlocks(70, 32) = 3, so one block of 96 threads.
			if (size < 256)
			{
				blocks = GetBlocks(size, WarpSize);

				threadsPerBlock = WarpSize * blocks;

				blocks = 1;
			}
			else
			{
				// From 256 upward, blocks have 256 threads each. Size 1000 gives 4 blocks, or 1024
				// threads, so kernels must skip indices at or beyond size.
				threadsPerBlock = 256;

				blocks = GetBlocks(size, 256);
			}

			Cudafy.dim3 grid = new Cudafy.dim3(blocks, 1);

			Cudafy.dim3 block = new Cudafy.dim3(threadsPerBlock);

			return new GpuLaunchInfo(grid, block);
		}

		/// <summary>
		/// Retrieves the GPU device launch configuration to apply to kernel invocations.
		/// </summary>
		/// <param name="width">
		/// The width of the region to be processed.
		/// </param>
		/// <param name="height">
		/// The height of the region to be processed.
		/// </param>
		/// <param name="bytesPerKernel">
		/// The number of bytes required by the kernel code to be loaded in each thread.
		/// </param>
		/// <param name="use2NThreads">
		/// If <see langword="true" />, use 2<sup>N</sup> threads per block.
		/// </param>
		/// <returns>
		/// A GPU device launch configuration.
		/// </returns>
		/// <remarks>
		/// <paramref name="bytesPerKernel"/> and <paramref name="use2NThreads"/> are not taken into account;
		/// the result is the same as for <see cref="GetLaunchInfo(int, int)"/>.
		/// </remarks>
		public GpuLaunchInfo GetLaunchInfo(
			int width,
			int height,
			byte bytesPerKernel = DefaultMemoryPerKernel,
			bool use2NThreads = DefaultUse2NThreads)
		{
			return GetLaunchInfo(width, height);
		}

		/// <summary>
		/// Retrieves the GPU device launch configuration to apply to kernel invocations.
		/// </summary>
		/// <param name="width">
		/// The width of the region to be processed.
		/// </param>
		/// <param name="height">
		/// The height of the region to be processed.
		/// </param>
		/// <returns>
		/// A GPU device launch configuration.
		/// </returns>
		/// <remarks>
		/// The number of threads per block is set to 16, which is the
		/// number of threads per block for kernels that don't require differently.
		/// </remarks>
		public GpuLaunchInfo GetLaunchInfo(int width, int height)
		{
			Checks.CheckTrue(width > 0);

			Checks.CheckTrue(height > 0);

			// Each axis rounds up separately. Width 100 gives 7 blocks of 16, covering 112
			// columns, so kernels must bound-check both x and y.
			int blocksPerGridX = GetBlocks(width, DefaultThreadsPerBlock);

			int blocksPerGridY = GetBlocks(height, DefaultThreadsPerBlock);

			dim3 grid = new dim3(blocksPerGridX, blocksPerGridY);

			dim3 block = new dim3(DefaultThreadsPerBlock, DefaultThreadsPerBlock);

			return new GpuLaunchInfo(grid, block);
		}

		/// <summary>
		/// Retrieves the GPU device launch configuration to apply to kernel invocations.
		/// </summary>
		/// <param name="width">
		/// The width of the region to be processed.
		/// </param>
		/// <param name="height">
		/// The height of the region to be processed.
		/// </param>
		/// <param name="threadsPerBlockUser">
		/// The user supplied thread-per-block number.
		/// </param>
		/// <returns>
		/// A GPU device launch configuration.
		/// </returns>
		public GpuLaunchInfo GetLaunchInfo(int width, int height, byte threadsPerBlockUser = DefaultThreadsPerBlock)
		{
			Checks.CheckTrue(width > 0);

			Checks.CheckTrue(height > 0);

			// The block is square, so 16 gives 256 threads per block. A value of 0 makes GetBlocks
			// throw DivideByZeroException.
			int blocksPerGridX = GetBlocks(width, threadsPerBlockUser);

			int blocksPerGridY = GetBlocks(height, threadsPerBlockUser);

			dim3 grid = new dim3(blocksPerGridX, blocksPerGridY);

			dim3 block = new dim3(threadsPerBlockUser, threadsPerBlockUser);

			return new GpuLaunchInfo(grid, block);
		}

		/// <summary>
		/// Ceiling division that avoids adding threadsPerBlock - 1 to size. For example, 33 over 32
		/// gives 2, and 64 over 32 also gives 2.
		/// </summary>
		static int GetBlocks(int size, int threadsPerBlock)
		{
			if (size % threadsPerBlock == 0)
			{
				return size / threadsPerBlock;
			}
			else
			{
				return size / threadsPerBlock + 1;
			}
		}

		public bool Equals(GpuProcessingInfo other)
		{
			if (other == null)
			{
				return false;
			}

			if (ProcessingModes != other.ProcessingModes)
			{
				return false;
			}

			if (!Equals(Device, other.Device))
			{
				return false;
			}

			return GpuInput == other.GpuInput;
		}
	}
}
