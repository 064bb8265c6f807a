/*
 * Integration tests that start the service process, sign in as a freshly made user, create a host
 * for this machine and assign monitor templates to it, then poll the monitors object until each
 * template's results meet a condition. WithService owns the lifecycle: it starts the service,
 * signs in, looks up the hosts, monitors, actions and schedules interfaces, and picks the
 * every-5-seconds and real-time schedules. On exit it deletes the templates, actions and host,
 * then stops the service and deletes the test folder. Session.Add records each template it creates
 * so that cleanup can find it. Session.Results polls for up to 40 seconds, every 500 ms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatform.Client;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Service
{
    /// <summary>
    /// System and disk/file monitors assigned to a host of this machine run on their schedules
    /// in the started service, and their results are read back through the monitors object.
    /// </summary>
    [Collection("Service")]
    public class SystemMonitorTests
    {
        /// <summary>
        /// WithService matches these IDs against the ObjectInterface.Id of the interface
        /// definitions the signed-in client exposes; the templates interface comes straight from
        /// SignIn, so it needs no ID here.
        /// </summary>
        private const string HOSTS_OBJECT_ID = "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11";
        private const string MONITORS_OBJECT_ID = "CD56E278DCDF43A692AD9E20C383F192";
        private const string SCHEDULES_OBJECT_ID = "E7372729096D4D80A2BDAB93E1C830EE";
        private const string ACTIONS_OBJECT_ID = "5EA4F3EEFB7C47CFB807AB65FBF65149";

        /// <summary>
        /// CPU, memory, performance counter, process, registry, disk space, directory size, file monitor, file integrity,
        /// directory watcher and directory cleaner templates on a host of this machine: each runs on its
        /// schedule (every 5 seconds, the watcher in real time) and its result gives this machine's figures,
        /// the thresholds crossed and the changes made to the folders.
        /// </summary>
        [Fact]
        public async Task MonitorsOfThisMachineRunOnScheduleAndReportTheirResults()
        {
            // The 8 hex characters make the folder unique per run; its file name becomes
            // Session.Tag, so template names, the host name and the registry key all carry the
            // same suffix.
            var root = Path.Combine(Path.GetTempPath(), "sysmon-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string sizeDir = Path.Combine(root, "size"), integrityDir = Path.Combine(root, "integrity"), watchDir = Path.Combine(root, "watch"), cleanDir = Path.Combine(root, "clean");
            foreach (var dir in new[] { sizeDir, integrityDir, watchDir, cleanDir })
                Directory.CreateDirectory(dir);
            // Three files of 100 KB make 300 KB in all, above the 200 KB directory threshold, and
            // each one is above the 50 KB file threshold, so both monitors are expected to be
            // critical.
            for (var i = 0; i < 3; i++)
                File.WriteAllBytes(Path.Combine(sizeDir, $"f{i}.bin"), new byte[100 * 1024]);
            // "original" is 8 bytes, the baseline size the integrity check waits for; the later
            // "changed contents" is 16 bytes.
            var watched = Path.Combine(integrityDir, "watched.txt");
            File.WriteAllText(watched, "original");
            string oldLog = Path.Combine(cleanDir, "old.log"), newLog = Path.Combine(cleanDir, "new.log");
            File.WriteAllText(oldLog, "old");
            // Ten days old is past the cleaner's TargetMaxDays of 5, while new.log is fresh, so
            // exactly one file should be removed.
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-10));
            File.WriteAllText(newLog, "new");
            // A registry value (Mono's registry of this user, which the service shares).
            var registryKey = @"Software\ServerManagerTests\" + Path.GetFileName(root);
            // The key is written before the service starts; its value "running" differs from the
            // "stopped" the registry template expects, which makes that result critical.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryKey))
            {
                key.SetValue("State", "running");
                key.Flush(); // Mono keeps its registry in files: written now, so that the service reads it
            }

            // The finally block removes the registry subtree even when the body fails; WithService
            // removes the folder itself.
            try
            {
                await WithService(root, async (s, every5Seconds, realTime) =>
                {
                    // Add only creates and assigns, so all templates are scheduled before any
                    // result is awaited, and they run side by side while the test waits on each in
                    // turn.
                    var cpu = await s.Add(TemplateTypes.CpuMonitor, new CpuMonitorModel(), every5Seconds);
                    var memory = await s.Add(TemplateTypes.MemoryMonitor, new MemoryMonitorModel(), every5Seconds);
                    // The result checked below is the item keyed "/", which this scan method and
                    // single item are expected to include.
                    var diskModel = new DiskSpaceMonitorModel { ScanMethodType = DiskMonitorScanMethodTypes.AllInfoButExcluding };
                    diskModel.ItemModels.Add(new DiskSpaceMonitorItemModel(Resources.PARENTHESIS_ALL));
                    var disk = await s.Add(TemplateTypes.DiskSpace, diskModel, every5Seconds);
                    var sizeItem = new DirectorySizeMonitorItemModel(sizeDir);
                    sizeItem.CriticalSizeModel.MaxEnabled = true;
                    // With MaxUnits set to KB, this is 200 KB, below the 300 KB in the folder.
                    sizeItem.CriticalSizeModel.MaxThreshold = 200;
                    sizeItem.CriticalSizeModel.MaxUnits = SizeThresholdUnitTypes.KB;
                    var sizeModel = new DirectorySizeMonitorModel();
                    sizeModel.ItemModels.Add(sizeItem);
                    var size = await s.Add(TemplateTypes.DirectorySize, sizeModel, every5Seconds);
                    // Its critical action exports the result to a file.
                    var export = Path.Combine(root, "critical.txt");
                    // The action is created through the actions interface rather than through Add,
                    // so it goes into CreatedActions, which WithService deletes after the
                    // templates.
                    var action = (ActionModel)await s.Roap.InvokeMethodAsync(s.Actions, "Create", new object[] { this, new ActionModel(ActionTypes.File) { Name = "Critical " + s.Tag, TypeModel = new FileActionModel { FileName = export } } });
                    s.CreatedActions.Add(action);
                    // Add has already created the template, so the critical action ID is attached
                    // locally and the template is sent back through Update.
                    size.OnCriticalActionIdsModel.AddId(action.Id);
                    await s.Roap.InvokeMethodAsync(s.Templates, "Update", new object[] { this, size });
                    var fileItem = new FileMonitorItemModel(sizeDir);
                    // Only the three .bin files match, so the file monitor should give three item
                    // results, each 100 KB against a 50 KB limit.
                    fileItem.IncludeFiles.Add("*.bin");
                    fileItem.CriticalSizeModel.MaxEnabled = true;
                    fileItem.CriticalSizeModel.MaxThreshold = 50;
                    fileItem.CriticalSizeModel.MaxUnits = SizeThresholdUnitTypes.KB;
                    var fileModel = new FileMonitorModel();
                    fileModel.ItemModels.Add(fileItem);
                    var file = await s.Add(TemplateTypes.FileMonitor, fileModel, every5Seconds);
                    // Both size and content hash are compared against the baseline, so the later
                    // rewrite changes both.
                    var integrityItem = new FileIntegrityMonitorItemModel(integrityDir) { Size = true, ContentsHash = true };
                    integrityItem.IncludeFiles.Add("*.txt");
                    var integrityModel = new FileIntegrityMonitorModel();
                    integrityModel.ItemModels.Add(integrityItem);
                    var integrity = await s.Add(TemplateTypes.FileIntegrity, integrityModel, every5Seconds);
                    var watcherModel = new DirectoryWatcherMonitorModel();
                    // SetState lets a change in the folder raise the item's state; the real-time
                    // schedule keeps the watcher running instead of polling.
                    watcherModel.ItemModels.Add(new DirectoryWatcherMonitorItemModel(watchDir) { SetState = true });
                    var watcher = await s.Add(TemplateTypes.DirectoryWatcher, watcherModel, realTime);
                    var cleanerItem = new DirectoryCleanerItemModel(cleanDir) { TargetMaxDays = 5 };
                    cleanerItem.IncludeFiles.Add("*.log");
                    var cleanerModel = new DirectoryCleanerModel();
                    cleanerModel.ItemModels.Add(cleanerItem);
                    var cleaner = await s.Add(TemplateTypes.DirectoryCleaner, cleanerModel, every5Seconds);
                    // The Mono Memory counter is compared later with MemTotal from /proc/meminfo,
                    // within 1%.
                    var counter = await s.Add(TemplateTypes.PerformanceCounterMonitor, new PerformanceCounterMonitorModel { Category = "Mono Memory", Counter = "Total Physical Memory", Instance = "" }, every5Seconds);
                    // The key is given with the HKEY_CURRENT_USER prefix, followed by the subkey
                    // path written above.
                    var registry = await s.Add(TemplateTypes.RegistryMonitor, new RegistryMonitorModel { Key = @"HKEY_CURRENT_USER\" + registryKey, ValueName = "State", Value = "stopped" }, every5Seconds);
                    // The name carries the Tag, so no running process matches it and the count
                    // should be 0.
                    var process = await s.Add(TemplateTypes.ProcessMonitor, new ProcessMonitorModel { ProcessName = "no-such-process-" + s.Tag }, every5Seconds);

                    // A result with an EndTime marks a finished run; Single then requires exactly
                    // one result for the CPU template.
                    var cpuResult = (CpuMonitorResultModel)(await s.Results(cpu, r => r.Any(i => i.ResultModel is CpuMonitorResultModel c && c.EndTime != null))).Single().ResultModel;
                    Assert.Equal(ResultState.Success, cpuResult.State);
                    Assert.InRange(cpuResult.Value, 0, 100);


                    // A process that does not run crosses the monitor's threshold: the result fails.
                    var processResult = (ProcessMonitorResultModel)(await s.Results(process, r => r.Any(i => i.EndTime != null))).Single().ResultModel;
                    Assert.Equal(ResultState.Critical, processResult.State);
                    Assert.Equal(0, processResult.Count);

                    // The value read differs from the one the template expects.
                    var registryResult = (RegistryMonitorResultModel)(await s.Results(registry, r => r.Any(i => i.EndTime != null))).Single().ResultModel;
                    Assert.Equal("running", registryResult.Value);
                    Assert.Equal(ResultState.Critical, registryResult.State);

                    var memoryResult = (MemoryMonitorResultModel)(await s.Results(memory, r => r.Any(i => i.ResultModel is MemoryMonitorResultModel m && m.Total > 0))).Single().ResultModel;
                    // A line such as "MemTotal: 16384000 kB" splits into three parts; part [1] is
                    // kilobytes, and times 1024 gives bytes (16777216000), the unit of
                    // memoryResult.Total.
                    var memTotal = ulong.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
                    Assert.Equal(memTotal, memoryResult.Total);
                    Assert.InRange(memoryResult.Free, 1UL, memTotal);

                    // A counter of this machine as Mono gives it.
                    var counterResult = (PerformanceCounterMonitorResultModel)(await s.Results(counter, r => r.Any(i => i.EndTime != null))).Single().ResultModel;
                    Assert.Equal(ResultState.Success, counterResult.State);
                    // A ±1% band around MemTotal, taken as floats, absorbs rounding in the
                    // counter's value.
                    Assert.InRange(counterResult.Value.Value, memTotal * 0.99f, memTotal * 1.01f);

                    var drive = new DriveInfo("/");
                    var diskResult = (await s.Results(disk, r => r.Any(i => i.ResultModel is DiskSpaceMonitorItemResultModel d && d.Key == "/" && d.Size > 0)))
                        .Select(i => i.ResultModel).OfType<DiskSpaceMonitorItemResultModel>().Single(d => d.Key == "/");
                    Assert.Equal((ulong)drive.TotalSize, diskResult.Size);
                    // Free space moves while the test runs, so it is only checked within ±1 GiB
                    // (1L << 30 = 1073741824 bytes) of what DriveInfo reports.
                    Assert.InRange((long)diskResult.FreeSpace, drive.AvailableFreeSpace - (1L << 30), drive.AvailableFreeSpace + (1L << 30));

                    var sizeResult = (DirectorySizeMonitorItemResultModel)(await s.Results(size, r => r.Any(i => i.ResultModel is DirectorySizeMonitorItemResultModel d && d.FileCount > 0))).Single().ResultModel;
                    Assert.Equal(ResultState.Critical, sizeResult.State);
                    Assert.Equal(3UL, sizeResult.FileCount);
                    Assert.Equal(300UL * 1024, sizeResult.DirectorySize);
                    // The critical result should fire the file action, which writes the export;
                    // Poll waits until that file exists.
                    await SyslogSnmpTests.Poll(() => Task.FromResult(File.Exists(export)), exists => exists, "the critical action's export");

                    // The wait ends only once all three .bin files have an item result; fewer
                    // would mean the run is still incomplete.
                    var fileResults = (await s.Results(file, r => r.Length == 3)).Select(i => (FileMonitorItemResultModel)i.ResultModel).ToList();
                    Assert.All(fileResults, f => Assert.Equal(ResultState.Critical, f.State));
                    Assert.All(fileResults, f => Assert.Equal(100UL * 1024, f.Size));

                    // The first run takes the baseline; a run after the file changed reports it.
                    await s.Results(integrity, r => r.Any(i => i.ResultModel is FileIntegrityMonitorItemResultModel f && f.BaselineSize == 8));
                    File.WriteAllText(watched, "changed contents");
                    var integrityResult = (FileIntegrityMonitorItemResultModel)(await s.Results(integrity, r => r.Any(i => i.ResultModel is FileIntegrityMonitorItemResultModel f && f.Size == 16))).Single().ResultModel;
                    Assert.Equal(8UL, integrityResult.BaselineSize);
                    Assert.NotEqual(integrityResult.BaselineContentsHash, integrityResult.ContentsHash);
                    // This relies on the order of ResultState, treating Warning and everything
                    // above it as a reported change; the state's name is the failure message.
                    Assert.True(integrityResult.State >= ResultState.Warning, integrityResult.State.ToString());

                    // The watcher is started by the scheduler in real time; a file created then raises its state.
                    await s.Results(watcher, r => r.Length > 0);
                    var created = Path.Combine(watchDir, "created.txt");
                    File.WriteAllText(created, "x");
                    // The wait matches on the created file's full path, so changes reported for
                    // other paths in the folder are ignored.
                    var watcherResult = (DirectoryWatcherMonitorItemResultModel)(await s.Results(watcher, r => r.Any(i => i.ResultModel is DirectoryWatcherMonitorItemResultModel w && w.TargetPath == created))).Single().ResultModel;
                    // Mono's watcher may report the write that follows the creation as the last change.
                    Assert.Contains(watcherResult.ChangeType, new WatcherChangeTypes?[] { WatcherChangeTypes.Created, WatcherChangeTypes.Changed });
                    Assert.Equal(ResultState.Warning, watcherResult.State);

                    // The condition also requires old.log to be gone, so a result from a run
                    // before the deletion does not end the wait.
                    var cleanerResult = (DirectoryCleanerItemResultModel)(await s.Results(cleaner, r => !File.Exists(oldLog) && r.Any(i => i.ResultModel is DirectoryCleanerItemResultModel))).Single().ResultModel;
                    Assert.False(File.Exists(oldLog));
                    Assert.True(File.Exists(newLog));
                    // Only old.log is older than 5 days, so the count is 1.
                    Assert.Equal(1, cleanerResult.FileCount);
                    Assert.Null(cleanerResult.Exception);
                });
            }
            finally
            {
                // Passing false means the call does not throw if the key is already gone.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(registryKey, false);
            }
        }

        /// <summary>
        /// A directory size template over a missing folder and a file integrity template over an empty
        /// one, made without a schedule and given one by an update, run and report the monitors' own
        /// errors.
        /// </summary>
        [Fact]
        public async Task MissingOrEmptyFolderGivesTheMonitorsError()
        {
            // The "missing" folder is never created; "empty" keeps root in place, so WithService's
            // recursive delete of root has something to remove.
            var root = Path.Combine(Path.GetTempPath(), "sysmon-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string missing = Path.Combine(root, "missing"), empty = Path.Combine(root, "empty");
            Directory.CreateDirectory(empty);

            await WithService(root, async (s, every5Seconds, realTime) =>
            {
                var sizeModel = new DirectorySizeMonitorModel();
                sizeModel.ItemModels.Add(new DirectorySizeMonitorItemModel(missing));
                // A null schedule makes Add store ScheduleId 0, so the templates do not run until
                // the update below gives them the 5-second schedule.
                var size = await s.Add(TemplateTypes.DirectorySize, sizeModel, null);
                var integrityItem = new FileIntegrityMonitorItemModel(empty) { Size = true };
                integrityItem.IncludeFiles.Add("*.txt");
                var integrityModel = new FileIntegrityMonitorModel();
                integrityModel.ItemModels.Add(integrityItem);
                var integrity = await s.Add(TemplateTypes.FileIntegrity, integrityModel, null);
                foreach (var template in new[] { size, integrity })
                {
                    // The schedule is set on the returned models and sent through Update, so that
                    // an update alone must start the runs.
                    template.SchedulesModel.ScheduleId = every5Seconds.Id;
                    await s.Roap.InvokeMethodAsync(s.Templates, "Update", new object[] { this, template });
                }

                // Each monitor records its own error on a result, and its message starts with the
                // resource text for a directory or file that is not found.
                var sizeError = (await s.Results(size, r => r.Any(i => i.Exception != null))).Single();
                Assert.StartsWith(Resources.ERROR_DIRECTORY_NOT_FOUND, sizeError.Exception.Message);
                var integrityError = (await s.Results(integrity, r => r.Any(i => i.Exception != null))).Single();
                Assert.StartsWith(Resources.ERROR_FILE_NOT_FOUND, integrityError.Exception.Message);
            });
        }

        /// <summary>
        /// Service, process (with its resources), digital signature, temp files, file consolidation, SMART and
        /// defrag templates on a host of this machine, and a CPU template on a Docker host with no engine
        /// behind its address: each runs on its schedule and reports its result, or the error the code gives
        /// where this machine lacks what it asks (Windows services, WMI, the Docker engine).
        /// </summary>
        [Fact]
        public async Task ServiceProcessSignatureTempFileConsolidationDiskAndDockerMonitorsReport()
        {
            var root = Path.Combine(Path.GetTempPath(), "sysmon-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // The four folders hold the signed file, the files to copy, the shared target of both
            // consolidation templates, and the old file to move.
            string signedDir = Path.Combine(root, "signed"), sourceDir = Path.Combine(root, "source"), targetDir = Path.Combine(root, "target"), moveDir = Path.Combine(root, "move");
            foreach (var dir in new[] { signedDir, sourceDir, targetDir, moveDir })
                Directory.CreateDirectory(dir);
            // Newtonsoft.Json.dll is signed with a certificate that expired on 29 October 2024.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(Newtonsoft.Json.JsonConvert).Assembly.Location), "Newtonsoft.Json.dll"), Path.Combine(signedDir, "signed.dll"));
            File.WriteAllText(Path.Combine(sourceDir, "a.txt"), "first");
            File.WriteAllText(Path.Combine(sourceDir, "b.txt"), "second");
            File.WriteAllText(Path.Combine(moveDir, "old.log"), "old");
            // Dated ten days back, so it is past the move template's 5-day limits.
            File.SetLastWriteTime(Path.Combine(moveDir, "old.log"), DateTime.Now.AddDays(-10));
            // A process of this test's own name: a copy of sleep.
            var processName = "sm" + Path.GetFileName(root).Substring(7);
            File.Copy("/bin/sleep", Path.Combine(root, processName));
            // The shell makes the copy executable and then execs it, so the running process has
            // the copy's name; 120 seconds outlasts the waits, and the finally block kills it.
            var sleeper = System.Diagnostics.Process.Start("/bin/sh", $"-c \"chmod +x '{Path.Combine(root, processName)}' && exec '{Path.Combine(root, processName)}' 120\"");

            try
            {
                await WithService(root, async (s, every5Seconds, realTime) =>
                {
                    // The service monitor is expected to fail on Mono with a "not implemented"
                    // error rather than report the service.
                    var service = await s.Add(TemplateTypes.ServiceMonitor, new ServiceMonitorModel { ServiceName = "cron" }, every5Seconds);
                    var process = await s.Add(TemplateTypes.ProcessMonitor, new ProcessMonitorModel { ProcessName = processName }, every5Seconds);
                    var signatureModel = new DigitalSignatureMonitorModel();
                    signatureModel.FilesModel.ItemModels.Add(new NameItemModel(Path.Combine(signedDir, "*.dll")));
                    var signature = await s.Add(TemplateTypes.DigitalSignature, signatureModel, every5Seconds);
                    var temp = await s.Add(TemplateTypes.UnusedTempFiles, new DeleteTempFilesModel(), every5Seconds);
                    var consolidationItem = new FileConsolidationItemModel(sourceDir) { DirectoryName = targetDir };
                    consolidationItem.IncludeFiles.Add("*.txt");
                    var consolidationModel = new FileConsolidationModel();
                    consolidationModel.ItemModels.Add(consolidationItem);
                    var consolidation = await s.Add(TemplateTypes.FileConsolidation, consolidationModel, every5Seconds);
                    // Move, with deletion on both sides and a 5-day target limit, is expected to
                    // take old.log out of its source and leave its copy in the target.
                    var moveItem = new FileConsolidationItemModel(moveDir) { DirectoryName = targetDir, Move = true, SourceDeleteFiles = true, TargetDeleteFiles = true, TargetMaxDays = 5 };
                    moveItem.IncludeFiles.Add("*.log");
                    var moveModel = new FileConsolidationModel();
                    moveModel.ItemModels.Add(moveItem);
                    // The name "Move" keeps this template's name apart from the other
                    // FileConsolidation template, which carries the same Tag.
                    var move = await s.Add(TemplateTypes.FileConsolidation, moveModel, every5Seconds, "Move");
                    var smartModel = new SmartMonitorModel();
                    smartModel.ItemModels.Add(new DiskMonitorBaseItemModel("/"));
                    var smart = await s.Add(TemplateTypes.Smart, smartModel, every5Seconds);
                    var defragModel = new DefragMonitorModel();
                    defragModel.ItemModels.Add(new DiskMonitorBaseItemModel("/"));
                    var defrag = await s.Add(TemplateTypes.DefragAnalysis, defragModel, every5Seconds);

                    // Mono has no Windows service manager: the service monitor reports what its controller throws.
                    var serviceError = (await s.Results(service, r => r.Any(i => i.Exception != null))).Single();
                    Assert.Equal(ResultState.Error, serviceError.State);
                    Assert.Contains("not implemented", serviceError.Exception.Message);

                    // The process runs once; the monitor's resources of it are read back through the monitors object.
                    var processResult = (ProcessMonitorResultModel)(await s.Results(process, r => r.Any(i => i.EndTime != null))).Single().ResultModel;
                    Assert.Equal(1, processResult.Count);
                    Assert.Equal(ResultState.OK, processResult.State);
                    // GetProcessResources returns variables keyed by name; the copied sleep should
                    // show a single thread and a non-zero working set.
                    var resources = ((VariableModel[])await s.Roap.InvokeMethodAsync(s.Monitors, "GetProcessResources", new object[] { this, s.Host.Id, process.Id })).ToDictionary(v => v.Name, v => v.Value);
                    Assert.Equal(1, resources["ThreadCount"]);
                    Assert.True(resources["WorkingSetSize"] > 0);

                    var signatureResult = (DigitalSignatureMonitorItemResultModel)(await s.Results(signature, r => r.Any(i => i.Exception != null))).Single().ResultModel;
                    Assert.Equal(ResultState.Error, signatureResult.State);
                    Assert.StartsWith(Resources.CERTIFICATE_MONITOR_EXPIRED_ON, signatureResult.Exception.Message);
                    Assert.Contains("Json.NET", signatureResult.Model.Subject);

                    // The temp folders are read through WMI, which fails before any folder is touched.
                    var tempError = (await s.Results(temp, r => r.Any(i => i.Exception != null))).Single();
                    Assert.Contains("not implemented", tempError.Exception.Message);

                    var consolidationResult = (FileConsolidationItemResultModel)(await s.Results(consolidation, r => r.Any(i => i.EndTime != null))).Single().ResultModel;
                    Assert.Null(consolidationResult.Exception);
                    // Both .txt files are copied; since this item does not move, a.txt stays in
                    // the source.
                    Assert.Equal(2UL, consolidationResult.NumberOfFilesCopied);
                    Assert.Equal("second", File.ReadAllText(Path.Combine(targetDir, "b.txt")));
                    Assert.True(File.Exists(Path.Combine(sourceDir, "a.txt")));
                    // An old file moved, with old sources deleted and the target's files kept 5 days: its consolidated copy stays in the target.
                    await s.Results(move, r => r.Any(i => i.EndTime != null));
                    // The move template's effect is checked on disk: the source file is gone and
                    // its contents are in the target.
                    Assert.False(File.Exists(Path.Combine(moveDir, "old.log")));
                    Assert.Equal("old", File.ReadAllText(Path.Combine(targetDir, "old.log")));

                    // SMART and defrag ask WMI for the disk: each disk's result holds the error.
                    var smartError = (await s.Results(smart, r => r.Any(i => i.Exception != null))).Single();
                    Assert.Equal(ResultState.Error, smartError.State);
                    Assert.Contains("not implemented", smartError.Exception.Message);
                    var defragError = (await s.Results(defrag, r => r.Any(i => i.Exception != null))).Single();
                    Assert.Equal(ResultState.Error, defragError.State);
                    // The defrag error names the WMI class it queries, while the SMART error
                    // carries the "not implemented" text.
                    Assert.Contains("Win32_Volume", defragError.Exception.Message);

                    // A Docker host: its name is the engine's address, where nothing listens.
                    var dockerHost = (HostModel)await s.Roap.InvokeMethodAsync(s.Hosts, "Create", new object[] { this, new HostModel("http://127.0.0.1:31799") { IsDocker = true } });
                    try
                    {
                        // The template is built by hand because Add always assigns to s.Host; it
                        // is still put into Created so that WithService deletes it.
                        var docker = new TemplateModel(TemplateTypes.CpuMonitor) { Name = "Docker CPU " + s.Tag, TypeModel = new CpuMonitorModel() };
                        docker.SchedulesModel.ScheduleId = every5Seconds.Id;
                        docker = (TemplateModel)await s.Roap.InvokeMethodAsync(s.Templates, "Create", new object[] { this, docker });
                        s.Created.Add(docker);
                        Assert.True((bool)await s.Roap.InvokeMethodAsync(s.Hosts, "AssignTemplateToHost", new object[] { this, dockerHost.Id, docker.Id }));
                        MonitorStatusModel status = null;
                        // GetStatus is polled with the host and template IDs every 500 ms for up
                        // to 40 seconds, stopping once the status's result holds an exception from
                        // the unreachable engine.
                        for (var until = DateTime.Now.AddSeconds(40); DateTime.Now < until && status?.SResultModel?.Exception == null; await Task.Delay(500))
                            status = (MonitorStatusModel)await s.Roap.InvokeMethodAsync(s.Monitors, "GetStatus", new object[] { this, new[] { dockerHost.Id, docker.Id } });
                        Assert.NotNull(status.SResultModel.Exception);
                    }
                    finally
                    {
                        await s.Roap.InvokeMethodAsync(s.Hosts, "Delete", new object[] { this, dockerHost.Id });
                    }
                });
            }
            finally
            {
                // The sleeper may outlive the test body, so it is killed here whether or not the
                // body succeeded.
                if (!sleeper.HasExited)
                    sleeper.Kill();
            }
        }

        /// <summary>A signed-in client of the started service with a host of this machine.</summary>
        private class Session
        {
            public RemoteObjectAccessProtocolClient Roap;
            /// <summary>
            /// Interface definitions found by object ID in WithService; Templates is set from the
            /// tuple that SignIn returns.
            /// </summary>
            public ObjectInterfaceDefinition Hosts, Templates, Monitors, Actions;
            public HostModel Host;
            /// <summary>
            /// The test folder's name, appended to template and host names so that they are unique
            /// to this run.
            /// </summary>
            public string Tag;
            /// <summary>
            /// Every template that Add or a test creates goes here; WithService deletes each one
            /// before deleting the host.
            /// </summary>
            public readonly List<TemplateModel> Created = new List<TemplateModel>();
            public readonly List<ActionModel> CreatedActions = new List<ActionModel>();

            /// <summary>Creates a template of this test (named after its type unless named) and assigns it to the host.</summary>
            public async Task<TemplateModel> Add(TemplateTypes type, BaseTemplateTypeModel typeModel, ScheduleModel schedule, string name = null)
            {
                // The name is the given name, or else the type's name, followed by the Tag, for
                // example "CpuMonitor sysmon-1a2b3c4d".
                var model = new TemplateModel(type) { Name = $"{name ?? type.ToString()} {Tag}", TypeModel = typeModel };
                // A null schedule gives ScheduleId 0, which leaves the template without a
                // schedule.
                model.SchedulesModel.ScheduleId = schedule?.Id ?? 0;
                model = (TemplateModel)await Roap.InvokeMethodAsync(Templates, "Create", new object[] { this, model });
                Created.Add(model);
                // Assignment returns a bool, and the test fails at once if the host refuses the
                // template.
                Assert.True((bool)await Roap.InvokeMethodAsync(Hosts, "AssignTemplateToHost", new object[] { this, Host.Id, model.Id }));
                return model;
            }

            /// <summary>The template's results read through the monitors object, polled until done says they are complete.</summary>
            public async Task<SResultModel[]> Results(TemplateModel template, Func<SResultModel[], bool> done)
            {
                // The last results read are kept so that the failure message can show their states
                // and messages.
                SResultModel[] results = null;
                var until = DateTime.Now.AddSeconds(40);
                while (DateTime.Now < until)
                {
                    try
                    {
                        // Each call reads the current results of this template on this host; done
                        // decides whether they are complete.
                        results = (SResultModel[])await Roap.InvokeMethodAsync(Monitors, "GetResultModels", new object[] { this, Host.Id, template.Id });
                        if (done(results))
                            return results;
                    }
                    catch (Exception e) when (e.Message.Contains("KeyNotFound") || e.Message.Contains("given key"))
                    {
                        // No state yet: the template has not run.
                    }
                    await Task.Delay(500);
                }
                // Assert.True(false) fails the test with the template name and the last states
                // seen; the return after it is not reached.
                Assert.True(false, $"{template.Name}: no complete result in time; last: {string.Join("; ", results?.Select(r => $"{r.State} {r.DisplayMessage}") ?? new string[0])}");
                return null;
            }
        }

        /// <summary>
        /// Starts the service, signs in, creates a host of this machine and runs the body; then deletes
        /// what the test made (templates, host, folder) and stops the service.
        /// </summary>
        private async Task WithService(string root, Func<Session, ScheduleModel, ScheduleModel, Task> body)
        {
            // A new user and password per run, so that runs do not share a sign-in.
            string user = "sys" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            // The user is written to the service's Users.xml under the common application data
            // folder, as a member of Administrators, before the service starts.
            WinAuthUserStore.SetUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            // A unique lock file is handed to Start and Stop, which use it to start and stop this
            // service instance.
            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            BaseClient client = null;
            var s = new Session { Tag = Path.GetFileName(root) };
            try
            {
                (client, s.Roap, s.Templates) = ServiceStartTests.SignIn(user, password);
                s.Hosts = s.Roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == HOSTS_OBJECT_ID);
                s.Monitors = s.Roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == MONITORS_OBJECT_ID);
                s.Actions = s.Roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == ACTIONS_OBJECT_ID);
                // Schedules are read once; Single throws unless exactly one fixed every-5-seconds
                // schedule and exactly one real-time schedule exist.
                var schedules = (ScheduleModel[])await s.Roap.InvokeMethodAsync(s.Roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == SCHEDULES_OBJECT_ID), "Read", new object[] { this });
                var every5Seconds = schedules.Single(m => m.Type == ScheduleTypes.Fixed && m.FixedModel.FrequencyType == FrequencyTypes.EveryXSeconds && m.FixedModel.EveryXSeconds == 5);
                var realTime = schedules.Single(m => m.Type == ScheduleTypes.RealTime);
                // This machine, by its name followed by a domain part of this test.
                s.Host = (HostModel)await s.Roap.InvokeMethodAsync(s.Hosts, "Create", new object[] { this, new HostModel(System.Net.Dns.GetHostName() + "." + s.Tag) });
                await body(s, every5Seconds, realTime);
            }
            finally
            {
                // The nested finally stops the service and removes the folder even if deleting
                // templates, actions or the host throws.
                try
                {
                    // A null Host means setup failed before anything was assigned, so there is
                    // nothing to delete on the service.
                    if (s.Host != null)
                    {
                        // Templates go first, then actions and then the host, so that nothing
                        // deleted is still referenced by what remains.
                        foreach (var template in s.Created)
                            await s.Roap.InvokeMethodAsync(s.Templates, "Delete", new object[] { this, template.Id });
                        foreach (var action in s.CreatedActions)
                            await s.Roap.InvokeMethodAsync(s.Actions, "Delete", new object[] { this, action.Id });
                        await s.Roap.InvokeMethodAsync(s.Hosts, "Delete", new object[] { this, s.Host.Id });
                    }
                    client?.Close();
                }
                finally
                {
                    ServiceStartTests.Stop(process, lockFile);
                    // The recursive delete removes root with everything the test wrote, after the
                    // service has stopped.
                    Directory.Delete(root, true);
                }
            }
        }
    }
}
