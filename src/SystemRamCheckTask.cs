using System;

namespace PelriVik
{
    /// <summary>
    /// Warns when the machine has less physical memory than the server is meant to run with.
    /// </summary>
    public class SystemRamCheckTask : CheckTask
    {
        public const long MINIMUM_RAM_BYTES = 4L * 1024 * 1024 * 1024;

        public SystemRamCheckTask() : base("System Memory")
        {
        }

        public override TaskStatus DoCheck()
        {
            long totalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            if (totalMemory < MINIMUM_RAM_BYTES)
            {
                FailedDescription = string.Format("This system has {0:0.0} GB of memory; at least {1} GB is recommended.",
                    totalMemory / (1024.0 * 1024 * 1024), MINIMUM_RAM_BYTES / (1024 * 1024 * 1024));
                return TaskStatus.Warning;
            }
            return TaskStatus.Success;
        }
    }
}
