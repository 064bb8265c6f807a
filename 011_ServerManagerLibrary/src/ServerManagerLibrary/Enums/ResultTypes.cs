using System;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The kind of result a template produces; SResultModel(ResultTypes) creates the result model
    /// named by the member's ResultModel attribute.
    /// </summary>
    public enum ResultTypes : ushort
    {
        None = 0,
        [ResultModel(typeof(CpuMonitorResultModel))]
        Cpu,
        [ResultModel(typeof(MemoryMonitorResultModel))]
        Memory,
        [ResultModel(typeof(DiskSpaceMonitorResultModel))]
        DiskSpaceMonitor,
        [ResultModel(typeof(DirectorySizeMonitorResultModel))]
        DirectorySize,
        [ResultModel(typeof(DirectoryCleanerResultModel))]
        DirectoryCleaner,
        [ResultModel(typeof(FileMonitorResultModel))]
        FileMonitor,
        [ResultModel(typeof(FileIntegrityMonitorResultModel))]
        FileIntegrity,
        [ResultModel(typeof(DeleteTempFilesResultModel))]
        DeleteTempFiles,
        [ResultModel(typeof(PerformanceCounterMonitorResultModel))]
        PerformanceCounter,

        Undefined = None,
        Unknown = None,
    }

    /// <summary>
    /// Names the result model class of a ResultTypes member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ResultModelAttribute : Attribute
    {
        public ResultModelAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }
}
