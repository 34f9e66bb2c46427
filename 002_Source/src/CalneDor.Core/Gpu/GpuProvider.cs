/*
 * Keeps a static registry of kernel modules and GPU devices, and maps requested processing modes
 * to a usable GPU through Cudafy. Modules are registered with AddModule. The first
 * GetProcessingInfo call that asks for CUDA or OpenCL without a device id runs discovery for that
 * GPU type. Under syncRoot, discovery loads each module from its cache file, or translates it when
 * AllowMakeModules is on, wraps the devices and records them in the shared device list. GetDevice
 * only sees devices found this way, and discovery runs once per type, so a module added later is
 * not loaded onto devices already found. Lock, Unlock and Launch serialize work on one device
 * through that device's own monitor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cudafy;
using Cudafy.Host;
using Cudafy.Translator;
using CalneDor.Core.Jobs;

namespace CalneDor.Core.Gpu
{
	public static class GpuProvider
	{
		private const int DefaultTimeout = 5000;
		private const bool DefaultAllowMakeModules = false;

		/// <summary>
		/// Keyed by KernelSource.Normalize(name), so two names that normalize alike share one
		/// entry.
		/// </summary>
		private static readonly Dictionary<string, KernelSource> modules;
		/// <summary>
		/// GPU types already probed, including probes that found no device, so no probe repeats.
		/// </summary>
		private static readonly HashSet<eGPUType> initializedGpuTypes;
		private static readonly List<GpuDevice> devices;
		/// <summary>
		/// Held for the whole of TryGetDevice, covering the devices list and initializedGpuTypes.
		/// </summary>
		private static readonly object syncRoot;

		/// <summary>
		/// When false, a module loads only from an existing cache file whose checksums pass the
		/// check; otherwise that module is skipped.
		/// </summary>
		private static bool allowMakeModules;

		public static bool AllowMakeModules
		{
			get
			{
				return allowMakeModules;
			}
			set
			{
				allowMakeModules = value;
			}
		}

		static GpuProvider()
		{
			modules = new Dictionary<string, KernelSource>();
			initializedGpuTypes = new HashSet<eGPUType>();
			devices = new List<GpuDevice>();
			syncRoot = new object();
			allowMakeModules = DefaultAllowMakeModules;
		}

		/// <summary>
		/// A later call whose name normalizes to an existing id is ignored, so the first type list
		/// stays.
		/// </summary>
		public static void AddModule(string name, IEnumerable<Type> types)
		{
			Checks.CheckFilename(name);
			Checks.CheckCollection(types);

			var id = KernelSource.Normalize(name);

			if (modules.ContainsKey(id))
			{
				return;
			}

			modules.Add(id, new KernelSource(name, types));
		}

		public static GpuDevice GetDevice(int deviceId)
		{
			// -1 is the "no device" value used throughout, including GetProcessingInfo's default.
			if (deviceId == -1)
			{
				return null;
			}

			return devices.FirstOrDefault(a => a.Id == deviceId);
		}

		/// <summary>
		/// Flags are tested in a fixed order (CPU sequential, CPU parallel, CUDA, OpenCL) and the
		/// first match wins, so CpuSequential|Cuda gives "CPU"; if none of the four is set it
		/// throws.
		/// </summary>
		public static string GetProcessingModeName(ProcessingModes processingModes, bool verbose = false)
		{
			if ((processingModes & ProcessingModes.CpuSequential) == ProcessingModes.CpuSequential)
			{
				return verbose ? "CPU (sequential)" : "CPU";
			}

			if ((processingModes & ProcessingModes.CpuParallel) == ProcessingModes.CpuParallel)
			{
				return verbose ? "CPU (parallel)" : "CPU";
			}

			if ((processingModes & ProcessingModes.Cuda) == ProcessingModes.Cuda)
			{
				return "GPU (CUDA)";
			}

			if ((processingModes & ProcessingModes.OpenCl) == ProcessingModes.OpenCl)
			{
				return "GPU (OpenCL)";
			}

			throw new ApplicationException(string.Format("Unexpected {0}.", processingModes));
		}

		public static GpuProcessingInfo GetProcessingInfo(ProcessingOptions processingOptions, bool gpuInput = false)
		{
			Checks.CheckNotNull(processingOptions);

			return GetProcessingInfo(processingOptions.ProcessingModes, processingOptions.DeviceId, processingOptions.DoublePrecision, gpuInput);
		}

		/// <summary>
		/// The result keeps the requested CPU bits and adds at most one GPU mode. Double precision
		/// always yields no device. An explicit id adds that device's own mode even if it was not
		/// requested, and an unknown id adds nothing. Otherwise CUDA is tried first. Example:
		/// asking for Cuda|OpenCl on a machine with only OpenCL devices, the CUDA probe fails and
		/// the first OpenCL device is returned with OpenCl set.
		/// </summary>
		public static GpuProcessingInfo GetProcessingInfo(ProcessingModes requiredProcessingModes, int deviceId = -1, bool doublePrecision = false, bool gpuInput = false)
		{
			var result = requiredProcessingModes & ProcessingModes.Cpu;
			GpuDevice device = null;

			if (doublePrecision)
			{
				return new GpuProcessingInfo(result, null, gpuInput);
			}

			if (deviceId != -1)
			{
				device = GetDevice(deviceId);

				if (device != null)
					result |= GetProcessingModes(device.Type);
			}
			else
			{
				if ((requiredProcessingModes & ProcessingModes.Cuda) == ProcessingModes.Cuda)
				{
					if (TryGetDevice(eGPUType.Cuda, out device))
					{
						result |= ProcessingModes.Cuda;
					}
				}

				// OpenCL is probed only when CUDA was not found.
				if ((requiredProcessingModes & ProcessingModes.OpenCl) == ProcessingModes.OpenCl &&
					(result & ProcessingModes.Cuda) == 0)
				{
					if (TryGetDevice(eGPUType.OpenCL, out device))
					{
						result |= ProcessingModes.OpenCl;
					}
				}
			}

			return new GpuProcessingInfo(result, device, gpuInput);
		}

		public static ProcessingModes GetProcessingModes(eGPUType gpuType)
		{
			switch (gpuType)
			{
				case eGPUType.Cuda:
					return ProcessingModes.Cuda;

				case eGPUType.OpenCL:
					return ProcessingModes.OpenCl;

				// Emulator maps to sequential CPU processing.
				case eGPUType.Emulator:
					return ProcessingModes.CpuSequential;
			}

			throw new ApplicationException(string.Format("Unsupported platform {0}.", gpuType));
		}

		/// <summary>
		/// True when the flags share any bit with the type's mode.
		/// </summary>
		public static bool IsCompatibleGpuType(ProcessingModes processingModes, eGPUType gpuType)
		{
			return (processingModes & GetProcessingModes(gpuType)) != 0;
		}

		/// <summary>
		/// The monitor is re-entrant and must be released by Unlock on the same thread. The device
		/// context is made current on that thread only when it is not current already.
		/// </summary>
		public static void Lock(GpuDevice device)
		{
			Checks.CheckNotNull(device);

			Monitor.Enter(device.syncRoot);

			if (!device.Gpu.IsCurrentContext)
			{
				device.Gpu.SetCurrentContext();
			}
		}

		/// <summary>
		/// Locking happens only when ShouldLockDevice is set, and the finally block releases the
		/// lock even if the action throws.
		/// </summary>
		public static void Launch(ProcessingOptions processingOptions, GpuProcessingInfo processingInfo, Action action)
		{
			Checks.CheckNotNull(processingInfo);
			Checks.CheckNotNull(processingInfo.Device);
			Checks.CheckNotNull(action);

			try
			{
				if (processingOptions.ShouldLockDevice)
				{
					Lock(processingInfo.Device);
				}
				
				action();
			}
			finally
			{
				if (processingOptions.ShouldLockDevice)
				{
					Unlock(processingInfo.Device);
				}
			}
		}
		
		public static void Unlock(GpuDevice device)
		{
			Checks.CheckNotNull(device);

			Monitor.Exit(device.syncRoot);
		}

		/// <summary>
		/// Returns the first device of the type. After the first call for a type, the answer comes
		/// from the devices list.
		/// </summary>
		private static bool TryGetDevice(eGPUType gpuType, out GpuDevice device)
		{
			device = null;

			lock (syncRoot)
			{
				var foundDevices = new List<GpuDevice>();

				var isInitialized = initializedGpuTypes.Contains(gpuType);

				if (isInitialized)
				{
					foundDevices.AddRange(devices.Where(a => a.Type == gpuType));
				}
				else
				{
					var deviceCount = CudafyHost.GetDeviceCount(gpuType);

					if (deviceCount != 0)
					{
						foreach (var source in modules.Values)
						{
							var filename = source.BuildCacheKey(gpuType);
							// A missing file gives null, and so does a file that fails to
							// deserialize.
							var module = File.Exists(filename) ? CudafyModule.TryDeserialize(filename) : null;

							if (AllowMakeModules &&
								(module == null || !module.TryVerifyChecksums()))
							{
								// The translator language is a static setting, so it is set on
								// each translation. Translation targets CUDA sm_20 or OpenCL 1.1
								// binaries, and the result is written back to the cache file.
								CudafyTranslator.Language = gpuType == eGPUType.Cuda ? eLanguage.Cuda : eLanguage.OpenCL;

								var cp = gpuType == eGPUType.Cuda ?
									CompilerHelper.Create(ePlatform.All, eArchitecture.sm_20, eCudafyCompileMode.Binary, Directory.GetCurrentDirectory(), true) :
									CompilerHelper.Create(ePlatform.All, eArchitecture.OpenCL11, eCudafyCompileMode.Binary, Directory.GetCurrentDirectory(), false);

								module = CudafyTranslator.Cudafy(cp, source.SourceTypes.ToArray());
							
								module.Serialize(filename);
							}

							if (module != null)
							{
								// Device wrappers are created on the first module that loaded.
								// Later modules load into the same wrappers, so a type with no
								// loadable module adds no devices.
								if (!foundDevices.Any())
								{
									foundDevices = new List<GpuDevice>();

									for (var deviceId = 0; deviceId < deviceCount; deviceId++)
									{
										foundDevices.Add(new GpuDevice(gpuType, CudafyHost.GetDevice(gpuType, deviceId)));
									}
								}

								foreach (var gpuDevice in foundDevices)
								{
									gpuDevice.Gpu.LoadModule(module, false);
								}
							}
						}

						if (foundDevices.Any())
						{
							foreach (var gpuDevice in foundDevices)
							{
								// Each device is set up once all modules are loaded and before the
								// devices are published in the shared list.
								gpuDevice.Gpu.EnableMultithreading();
							}

							devices.AddRange(foundDevices);
						}
					}

					// The type is marked even when it has no devices or no module loaded.
					initializedGpuTypes.Add(gpuType);
				}

				device = foundDevices.FirstOrDefault();
			}

			return device != null;
		}
	}
}
