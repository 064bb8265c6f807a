/*
 * Queries a Docker Engine HTTP API whose base address is hostModel.Name, listing containers and
 * fetching one-shot stats snapshots, then turns a snapshot into a CPU percentage and a memory
 * load. Each request uses a new HttpClient and the shared cancellation token.
 * EnsureSuccessStatusCode throws on any non-success status before the JSON body is deserialized.
 */
using Newtonsoft.Json;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService {
  public class DockerService
  {
    Action<Level, string> Log { get; set; }
    private HostModel hostModel;
    private System.Threading.CancellationTokenSource cts;

    public DockerService(HostModel hostModel, System.Threading.CancellationTokenSource cts, Action<Level, string> log) {
      this.hostModel = hostModel;
      this.cts = cts;
      Log = log;
    }

    public async Task<List<DockerContainer>> GetContainers() {
      string url = hostModel.Name + "/containers/json";
      using (var client = new HttpClient()) {
        using (var request = new HttpRequestMessage(HttpMethod.Get, url)) {
          using (var response = await client.SendAsync(request, cts.Token)) {
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<DockerContainer>>(await response.Content.ReadAsStringAsync());
          }
        }
      }
    }

    public async Task<RootStats> GetStats(DockerContainer container) {
      string url = hostModel.Name + "/containers/" + container.Id + "/stats?stream=false";
      using (var client = new HttpClient()) {
        using (var request = new HttpRequestMessage(HttpMethod.Get, url)) {
          using (var response = await client.SendAsync(request, cts.Token)) {
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<RootStats>(await response.Content.ReadAsStringAsync());
          }
        }
      }
    }

    /// <summary>
    /// Scales the container's CPU time delta by the host's delta and the online CPU count; e.g.
    /// deltas 200 and 1000 with 4 CPUs give 0.2 * 4 * 100 = 80. A zero host delta returns 0 instead
    /// of dividing.
    /// </summary>
    public int GetCpuPercentage(RootStats stats) {
      long cpu_delta = stats.cpu_stats.cpu_usage.total_usage - stats.precpu_stats.cpu_usage.total_usage;
      long system_cpu_delta = stats.cpu_stats.system_cpu_usage - stats.precpu_stats.system_cpu_usage;
      if (system_cpu_delta == 0) {
        return 0;
      }
      return (int)((double)cpu_delta / system_cpu_delta * stats.cpu_stats.online_cpus * 100);
    }

    /// <summary>
    /// Takes the larger value of each field pair, so whichever field the stats fill in is used when
    /// the other is zero.
    /// </summary>
    public MemoryLoad GetMemory(RootStats stats) {
      ulong total = Math.Max(stats.memory_stats.limit, stats.memory_stats.commitpeakbytes);
      ulong used = Math.Max(stats.memory_stats.usage, stats.memory_stats.commitbytes);
      return new MemoryLoad(total, used);
    }
  }
}
