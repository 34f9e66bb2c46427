/*
 * Holds the settings a job runs with: a ProcessingModes flag set, whether to lock the device, a
 * device id and a precision flag. The With helpers return altered copies made through Clone and
 * leave the original untouched, while Equals compares all four settings.
 */
using System;

namespace CalneDor.Core.Jobs
{
    public sealed class ProcessingOptions : ICloneable, IEquatable<ProcessingOptions>
    {
        internal const bool DefaultShouldLockDevice = true;

        public ProcessingModes ProcessingModes
        {
            get
            {
                return this.processingModes;
            }
            set
            {
                this.processingModes = value;
            }
        }
        private ProcessingModes processingModes;

        public bool ShouldLockDevice
        {
            get
            {
                return this.shouldLockDevice;
            }

            set
            {
                this.shouldLockDevice = value;
            }
        }
        private bool shouldLockDevice = DefaultShouldLockDevice;

        public int DeviceId
        {
            get
            {
                return this.deviceId;
            }

            set
            {
                this.deviceId = value;
            }
        }
        /// <summary>
        /// -1 is also the value SimpleJob assigns when the chosen modes contain no GPU flag.
        /// </summary>
        private int deviceId = -1;

        public bool DoublePrecision
        {
            get
            {
                return this.doublePrecision;
            }

            set
            {
                this.doublePrecision = value;
            }
        }
        private bool doublePrecision = false;

        /// <summary>
        /// True whenever the CpuParallel bit is set, whatever other bits are present.
        /// </summary>
        public bool IsParallel { get { return (this.ProcessingModes & ProcessingModes.CpuParallel) == ProcessingModes.CpuParallel; } }

        public ProcessingOptions(ProcessingModes processingModes = ProcessingModes.CpuSequential)
        {
            this.processingModes    = processingModes;
        }

        public ProcessingOptions WithoutLock()
        {
            var processingOptions               = (ProcessingOptions) this.Clone();
            // Changing the clone rather than this instance keeps shared options objects unaltered.
            processingOptions.ShouldLockDevice  = false;

            return processingOptions;
        }

        public ProcessingOptions WithoutCpuParallel()
        {
            var processingOptions               = (ProcessingOptions) this.Clone();
            // Clears only the CpuParallel bit: CpuSequential|CpuParallel becomes CpuSequential,
            // and any other flags are kept.
            processingOptions.ProcessingModes   = this.ProcessingModes & ~ProcessingModes.CpuParallel;

            return processingOptions;
        }

        /// <summary>
        /// Member-wise copy of all four settings, which the With helpers above rely on.
        /// </summary>
        public object Clone()
        {
            var clone = new ProcessingOptions();

            clone.ProcessingModes   = this.ProcessingModes;
            clone.ShouldLockDevice  = this.ShouldLockDevice;
            clone.DeviceId          = this.DeviceId;
            clone.DoublePrecision   = this.DoublePrecision;

            return clone;
        }

        public bool Equals(ProcessingOptions other)
        {
            // Null compares unequal; otherwise equality needs all four settings to match, so two
            // separately built instances with the same values are equal.
            return other != null
                && this.ProcessingModes == other.ProcessingModes
                && this.ShouldLockDevice == other.ShouldLockDevice
                && this.DeviceId == other.DeviceId
                && this.DoublePrecision == other.DoublePrecision;
        }
    }
}
