using System;
using CalneDor.Core.Gpu;

namespace CalneDor.Core.Jobs
{
    // 'SimpleJob' abstract class
    public abstract class SimpleJob : Job
    {
        protected SimpleJob()
        {
            if(!TrySetProcessingOptions(this.DefaultProcessingModes, shouldLockDevice:true))
                throw new ArgumentException(string.Format(Messages.IncorrectDefaultProcessingModesForJob, this.DefaultProcessingModes, this.GetType().FullName));
        }

        // 'ProcessingOptions' property
        public ProcessingOptions ProcessingOptions
        {
            get
            {
                return this.processingOptions;
            }
        }
        private ProcessingOptions processingOptions;

        // 'AllowedProcessingModes' property
        protected virtual ProcessingModes AllowedProcessingModes
        {
            get
            {
                return ProcessingModes.CpuSequential;
            }
        }
        // 'DefaultProcessingModes' property
        protected virtual ProcessingModes DefaultProcessingModes
        {
            get
            {
                return ProcessingModes.CpuSequential;
            }
        }

        // 'CheckRequirements()' method
        public bool CheckRequirements(object data)
        {
            GpuProcessingInfo dummy;

            return this.CheckRequirements(data, out dummy);
        }
        // 'CheckRequirements()' method
        public virtual bool CheckRequirements(object data, out GpuProcessingInfo processingInfo)
        {
            processingInfo = GpuProvider.GetProcessingInfo(
                // Try to infer from current processing options
                this.ProcessingOptions.ProcessingModes,
                deviceId:                       -1,
                mayAllocateAfterLock:           false,
                requiresAdditionalAllocations:  false);

            return processingInfo.ProcessingModes != ProcessingModes.None;
        }

        // 'TrySetProcessingOptions()' method
        public bool TrySetProcessingOptions(bool parallelProcessing, bool gpuProcessing)
        {
            var processingModes =
                  ProcessingModes.CpuSequential
                | (parallelProcessing
                    ? ProcessingModes.CpuParallel
                    : 0)
                | (gpuProcessing
                    ? ProcessingModes.GpuAll
                    : 0);

            var temp = this.TrySetProcessingOptions(processingModes);

            return temp;
        }
        // 'TrySetProcessingOptions()' method
        public bool TrySetProcessingOptions(ProcessingModes desiredProcessingModes, bool shouldLockDevice = true)
        {
            var desiredProcessingOptions = new ProcessingOptions(desiredProcessingModes) { ShouldLockDevice = shouldLockDevice };

            var temp2 = this.TrySetProcessingOptions(desiredProcessingOptions);

            return temp2;
        }
        // 'TrySetProcessingOptions()' method
        public bool TrySetProcessingOptions(ProcessingOptions processingOptions)
        {
            var pMod = this.AllowedProcessingModes & processingOptions.ProcessingModes;

            if(pMod == 0)
                return false;

            var processingOptions2 = new ProcessingOptions(ProcessingModes.CpuSequential);

            processingOptions2.ProcessingModes      = pMod;
            processingOptions2.ShouldLockDevice     = processingOptions.ShouldLockDevice;
            processingOptions2.DeviceId             =
                ((pMod & ProcessingModes.GpuAll) != 0
                    ? processingOptions.DeviceId
                    : -1);

            this.processingOptions = processingOptions2;

            return true;
        }
    }
}
