/*
 * Runs the agent's monitor and log-consolidation services against real local resources: a loopback
 * TCP listener, a registry key under the current user and text logs in a temporary folder. It also
 * checks how the fixed schedule works out its next run time. Each test instance gets its own
 * folder, created in the constructor and deleted with its contents in Dispose. It also gets a
 * logger that writes formatted lines to a shared list. Services run through ExecuteAsync, and the
 * tests check the result's state, exception and result model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ServerManagerAgent;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;
using Xunit;

namespace ServerManager.Tests.Agent
{
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// The "N" Guid gives each test instance its own folder, so no two instances see each
        /// other's logs.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "smagent-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> logged = new List<string>();
        private readonly ISenderLogger logger;

        public AgentTests()
        {
            Directory.CreateDirectory(folder);
            logger = new ListLogger(logged);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The sender and key-value overloads drop the sender or fold the pairs into the message
        /// with AppendKvps, so every call ends in the Add below, locked against concurrent callers.
        /// </summary>
        private sealed class ListLogger : ISenderLogger
        {
            private readonly List<string> lines;
            public ListLogger(List<string> lines) { this.lines = lines; }
            public void Log(object sender, Level level, string message) => Log(level, message);
            public void Log(object sender, Level level, string message, Dictionary<string, object> kvps) => Log(level, message, kvps);
            public void Log(Level level, string message) { lock (lines) lines.Add($"{level} {message}"); }
            public void Log(Level level, string message, Dictionary<string, object> kvps) => Log(level, message.AppendKvps(kvps));
        }

        [Fact]
        public async Task TcpPortMonitorIsOkWhenThePortListensAndCriticalWhenItDoesNot()
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                var open = await new TcpPortMonitorService(null, new HostModel("127.0.0.1"), new TcpPortMonitorModel { Port = port }, logger).ExecuteAsync();
                Assert.Equal(ResultState.OK, open.State);
            }
            finally
            {
                // Stopping the listener before the second check leaves the same port closed, so
                // that run must end Critical with a MonitorException.
                listener.Stop();
            }

            var closed = await new TcpPortMonitorService(null, new HostModel("127.0.0.1"), new TcpPortMonitorModel { Port = port, Timeout = 2000 }, logger).ExecuteAsync();
            Assert.Equal(ResultState.Critical, closed.State);
            Assert.IsType<MonitorException>(closed.Exception);
        }

        [Fact]
        public async Task RegistryMonitorComparesTheValueAndReportsAMissingValue()
        {
            // A Guid subkey keeps each run's value apart; the finally deletes the whole subtree
            // and, with false, does not throw if it is already gone.
            var keyName = @"Software\ServerManagerTests\" + Guid.NewGuid().ToString("N");
            var fullKey = @"HKEY_CURRENT_USER\" + keyName;
            Registry.SetValue(fullKey, "Mode", "Active");
            try
            {
                async Task<SResultModel> Run(string valueName, string expected) =>
                    await new RegistryMonitorService(null, new HostModel("localhost"), new RegistryMonitorModel { Key = fullKey, ValueName = valueName, Value = expected }, logger).ExecuteAsync();

                // A null expected value accepts whatever is stored and returns it in the result
                // model. "active" matching "Active" shows the comparison ignores case.
                var any = await Run("Mode", null);
                Assert.Equal(ResultState.OK, any.State);
                Assert.Equal("Active", ((RegistryMonitorResultModel)any.ResultModel).Value);
                Assert.Equal(ResultState.OK, (await Run("Mode", "active")).State);
                Assert.Equal(ResultState.Critical, (await Run("Mode", "Passive")).State);
                var missing = await Run("Other", null);
                Assert.Equal(ResultState.Critical, missing.State);
                Assert.StartsWith(Resources.ERROR_VALUE_NOT_FOUND, missing.Exception.Message);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
            }
        }

        [Fact]
        public async Task TextLogConsolidationReadsNewLinesOnlyOnTheNextRun()
        {
            var log = Path.Combine(folder, "app.log");
            // "one\r\ntwo\r\n" is 3+2+3+2 = 10 characters, the LastKnownLength expected after the
            // first run.
            File.WriteAllText(log, "one\r\ntwo\r\n");
            var item = new TextLogConsolidationItemModel { Mask = Path.Combine(folder, "*.log") };
            var textModel = new TextLogConsolidationModel();
            textModel.ItemModels.Add(item);
            var typeModel = new LogConsolidationModel { LogType = LogTypes.TextLogs, TypeModel = textModel };
            var template = new TemplateModel { Id = (uint)new Random().Next(1000, int.MaxValue), Name = "text", TypeModel = typeModel };

            // Each call builds a fresh service on the same template, so the second run's start at
            // offset 10 comes from a position kept between service instances.
            async Task<TextLogConsolidationItemResultModel> Run()
            {
                var service = new TextLogConsolidationService(null, null, new HostModel("localhost"), new HelloResponseModel(), template, typeModel, logger, new CancellationTokenSource());
                var srm = await service.ExecuteAsync();
                var items = ((BaseListCollectionResultModel)srm).Items;
                // The mask matches only app.log, so the result holds exactly one item.
                return (TextLogConsolidationItemResultModel)Assert.Single(items).ResultModel;
            }

            var first = await Run();
            Assert.Equal(new[] { "one", "two" }, first.Entries.Select(i => i.Message));
            Assert.Equal(10, first.LastKnownLength);

            // Adding "three\r\n" (7 characters) moves the end from 10 to 17. The second run reads
            // only that line, starting From 10.
            File.AppendAllText(log, "three\r\n");
            var second = await Run();
            Assert.Equal(new[] { "three" }, second.Entries.Select(i => i.Message));
            Assert.Equal(10, second.From);
            Assert.Equal(17, second.LastKnownLength);
        }

        [Fact]
        public void FixedScheduleKeepsItsBeatFromTheLastTimeOrCountsFromNow()
        {
            // Every 5 minutes, last run 10:00, now 10:12. With the final flag true the 10:00 beat
            // is kept (10:05, 10:10, then 10:15, the first after now). With it false the count
            // starts from now, giving 10:12 + 5 = 10:17.
            var schedule = new FixedScheduleModel { FrequencyType = FrequencyTypes.MinuteIncrements, EveryXMinutes = 5 };
            var last = new DateTime(2024, 3, 5, 10, 0, 0);
            var now = new DateTime(2024, 3, 5, 10, 12, 0);
            Assert.Equal(new DateTime(2024, 3, 5, 10, 15, 0), schedule.CalculateNextTime(now, last, false, false, true));
            Assert.Equal(new DateTime(2024, 3, 5, 10, 17, 0), schedule.CalculateNextTime(now, last, false, false, false));
        }
    }
}
