using System.Collections.Generic;

namespace ServerManagerService
{
    /// <summary>
    /// A container as the Docker Engine API lists it (GET /containers/json); the fields keep the
    /// API's JSON names.
    /// </summary>
    public class DockerContainer
    {
        public string Id { get; set; }
        public List<string> Names { get; set; }
        public string Image { get; set; }
        public string State { get; set; }
        public string Status { get; set; }
    }

    /// <summary>The statistics of a container (GET /containers/{id}/stats).</summary>
    public class RootStats
    {
        public CpuStats cpu_stats { get; set; } = new CpuStats();
        public CpuStats precpu_stats { get; set; } = new CpuStats();
        public MemoryStats memory_stats { get; set; } = new MemoryStats();
    }

    public class CpuStats
    {
        public CpuUsage cpu_usage { get; set; } = new CpuUsage();
        public long system_cpu_usage { get; set; }
        public int online_cpus { get; set; }
    }

    public class CpuUsage
    {
        public long total_usage { get; set; }
    }

    /// <summary>The memory figures of a container; Windows containers fill the commit ones.</summary>
    public class MemoryStats
    {
        public ulong usage { get; set; }
        public ulong limit { get; set; }
        public ulong commitbytes { get; set; }
        public ulong commitpeakbytes { get; set; }
    }
}
