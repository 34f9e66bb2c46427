using System;

namespace CalneDor.Core.Jobs
{
    // 'ProcessingOptions' sealed class
    public sealed class ProcessingOptions : ICloneable, IEquatable<ProcessingOptions>
    {
        internal const bool DefaultShouldLockDevice = true;

        // 'ProcessingModes' property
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

        // 'ShouldLockDevice' property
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

        // 'DeviceId' property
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
        private int deviceId = -1;

        // 'DoublePrecision' property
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

        // 'IsParallel' property
        public bool IsParallel { get { return (this.ProcessingModes & ProcessingModes.CpuParallel) == ProcessingModes.CpuParallel; } }

        // 'ProcessingOptions' constructor
        public ProcessingOptions(ProcessingModes processingModes = ProcessingModes.CpuSequential)
        {
            this.processingModes    = processingModes;
        }

        // 'WithoutLock()' method
        public ProcessingOptions WithoutLock()
        {
            var processingOptions               = (ProcessingOptions) this.Clone();
            processingOptions.ShouldLockDevice  = false;

            return processingOptions;
        }

        // 'WithoutCpuParallel()' method
        public ProcessingOptions WithoutCpuParallel()
        {
            var processingOptions               = (ProcessingOptions) this.Clone();
            processingOptions.ProcessingModes   = this.ProcessingModes & ~ProcessingModes.CpuParallel;

            return processingOptions;
        }

        // 'Clone()' method
        public object Clone()
        {
            var clone = new ProcessingOptions();

            clone.ProcessingModes   = this.ProcessingModes;
            clone.ShouldLockDevice  = this.ShouldLockDevice;
            clone.DeviceId          = this.DeviceId;
            clone.DoublePrecision   = this.DoublePrecision;

            return clone;
        }

        // 'Equals()' method
        public bool Equals(ProcessingOptions other)
        {
            return other != null
                && this.ProcessingModes == other.ProcessingModes
                && this.ShouldLockDevice == other.ShouldLockDevice
                && this.DeviceId == other.DeviceId
                && this.DoublePrecision == other.DoublePrecision;
        }
    }
}
