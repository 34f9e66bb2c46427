/*
 * Base for jobs that run in one of a restricted set of processing modes. A subclass declares
 * AllowedProcessingModes and DefaultProcessingModes, both CPU-sequential unless overridden, and
 * the constructor applies the defaults. Every TrySetProcessingOptions overload funnels into the
 * ProcessingOptions one, which intersects the request with the allowed modes and stores a fresh
 * options object. CheckRequirements then asks GpuProvider whether the stored modes can be used.
 */
using System;
using CalneDor.Core.Gpu;

namespace CalneDor.Core.Jobs
{
    public abstract class SimpleJob : Job
    {
        protected SimpleJob()
        {
            // When the default and allowed modes share no flag, processingOptions would stay null,
            // so construction fails instead.
            if(!TrySetProcessingOptions(this.DefaultProcessingModes, shouldLockDevice:true))
                throw new ArgumentException(string.Format(Messages.IncorrectDefaultProcessingModesForJob, this.DefaultProcessingModes, this.GetType().FullName));
        }

        public ProcessingOptions ProcessingOptions
        {
            get
            {
                return this.processingOptions;
            }
        }
        private ProcessingOptions processingOptions;

        protected virtual ProcessingModes AllowedProcessingModes
        {
            get
            {
                return ProcessingModes.CpuSequential;
            }
        }
        protected virtual ProcessingModes DefaultProcessingModes
        {
            get
            {
                return ProcessingModes.CpuSequential;
            }
        }

        public bool CheckRequirements(object data)
        {
            GpuProcessingInfo dummy;

            return this.CheckRequirements(data, out dummy);
        }
        public virtual bool CheckRequirements(object data, out GpuProcessingInfo processingInfo)
        {
            // Uses the stored modes with deviceId -1, whatever DeviceId is stored; the result
            // reports false only when GpuProvider returns ProcessingModes.None.
            processingInfo = GpuProvider.GetProcessingInfo(
                // Try to infer from current processing options
                this.ProcessingOptions.ProcessingModes,
                deviceId:                       -1,
                mayAllocateAfterLock:           false,
                requiresAdditionalAllocations:  false);

            return processingInfo.ProcessingModes != ProcessingModes.None;
        }

        public bool TrySetProcessingOptions(bool parallelProcessing, bool gpuProcessing)
        {
            // CpuSequential is always requested, so for example (true, false) yields
            // CpuSequential|CpuParallel.
            var processingModes =
                  ProcessingModes.CpuSequential
                | (parallelProcessing
                    ? ProcessingModes.CpuParallel
                    : 0)
                | (gpuProcessing
                    ? ProcessingModes.GpuAll
                    : 0);

            return this.TrySetProcessingOptions(processingModes);
        }
        public bool TrySetProcessingOptions(ProcessingModes desiredProcessingModes, bool shouldLockDevice = true)
        {
            var desiredProcessingOptions = new ProcessingOptions(desiredProcessingModes) { ShouldLockDevice = shouldLockDevice };

            return this.TrySetProcessingOptions(desiredProcessingOptions);
        }
        public bool TrySetProcessingOptions(ProcessingOptions processingOptions)
        {
            // Example: with the base allowed set, a request of CpuSequential|CpuParallel|GpuAll is
            // narrowed to CpuSequential; a request with no overlapping flag is refused and the
            // current options stay as they were.
            var allowedModes = this.AllowedProcessingModes & processingOptions.ProcessingModes;

            if(allowedModes == 0)
                return false;

            var allowedOptions = new ProcessingOptions(ProcessingModes.CpuSequential);

            allowedOptions.ProcessingModes      = allowedModes;
            allowedOptions.ShouldLockDevice     = processingOptions.ShouldLockDevice;
            // A device id is kept only if some GPU flag survived the narrowing; otherwise it is
            // reset to -1.
            allowedOptions.DeviceId             =
                ((allowedModes & ProcessingModes.GpuAll) != 0
                    ? processingOptions.DeviceId
                    : -1);

            this.processingOptions = allowedOptions;

            return true;
        }
    }
}
