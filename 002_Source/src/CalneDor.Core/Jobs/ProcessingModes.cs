/*
 * Bit flags for processing modes on CPU and GPU, which can be combined.
 */
using System;

namespace CalneDor.Core.Jobs
{
    [Flags]
    public enum ProcessingModes
    {
        None = 0,
        CpuSequential = 1,
        CpuParallel = 2,
        Cuda = 4,
        OpenCl = 8,
        CpuAll = CpuSequential | CpuParallel,
        GpuAll = Cuda | OpenCl,
        /// <summary>
        /// Default is CpuSequential alone, with value 1.
        /// </summary>
        Default = CpuSequential,
        All = CpuAll | GpuAll
    }
}
