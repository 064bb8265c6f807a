/*
 * Exercises library code outside the service: encrypting and decrypting text, saving and reloading
 * an export file, parsing a hand-built .evt file and showing it in a console document, measuring
 * folders with the directory-size monitor, zipping files and building monitors from template
 * models. Each test instance gets its own temporary folder from the constructor, and Dispose
 * deletes it, so files from different facts never meet. The .evt tests write their input through
 * WriteEvt, which puts a header before the records that MakeEntry lays out byte by byte. The
 * monitor tests drive the service through Run, and RoundTrip writes a result to bytes and reads it
 * back. The factory test replaces the service's singleton objects and restores them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using EvriVio;
using EvriVio.Log;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.Logs.Evt;
using Xunit;

namespace ServerManager.Tests.Library
{
    /// <summary>In the service's collection: the monitor factory test initializes the providers in the service's data folder.</summary>
    [Collection("Service")]
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each fact, so every test gets a fresh
        /// folder; the "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "smlib-" + Guid.NewGuid().ToString("N"));

        public LibraryTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the zips, .evt and export files the tests leave
            // behind.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CryptographyHelperRoundTripsAndRefusesAlteredText()
        {
            var secret = "pässwörd 123";
            var encrypted = CryptographyHelper.Encrypt(secret);
            Assert.NotEqual(secret, encrypted);
            // The test requires that two encryptions of the same text give different output, so
            // equal ciphertexts cannot reveal equal secrets.
            Assert.NotEqual(encrypted, CryptographyHelper.Encrypt(secret));
            Assert.Equal(secret, CryptographyHelper.Decrypt(encrypted));
            // LegacyDecrypt must also accept the current format, and it returns text that was
            // never encrypted unchanged.
            Assert.Equal(secret, CryptographyHelper.LegacyDecrypt(encrypted));
            Assert.Equal("plain", CryptographyHelper.LegacyDecrypt("plain"));

            // Substring(3) drops the three-character "v2:" prefix so the rest can be
            // base64-decoded; XOR with 0xFF flips every bit of the last byte.
            var bytes = Convert.FromBase64String(encrypted.Substring(3));
            bytes[bytes.Length - 1] ^= 0xFF;
            string altered = null;
            // Decryption may either throw CryptographicException, leaving altered null, or return
            // other text; both pass, but the original secret must not come back.
            try { altered = CryptographyHelper.Decrypt("v2:" + Convert.ToBase64String(bytes)); }
            catch (CryptographicException) { }
            Assert.NotEqual(secret, altered);
        }

        [Fact]
        public void ExportDatIsWrittenAndReadBack()
        {
            var fi = new FileInfo(Path.Combine(folder, "export.dat"));
            var dat = new ExportDat(fi);
            dat.HostModels.Add(new HostModel("srv1") { Id = 7, IsUnix = true, LogonAs = true, UserName = "admin", Pswd = "s3cret", Domain = "CORP" });
            var item = new DirectorySizeMonitorItemModel("/var/log") { Recurse = true };
            item.IncludeFiles.Add("*.log");
            item.WarningSizeModel = new DiskMonitorSizeModel { MaxEnabled = true, MaxThreshold = 5, MaxUnits = SizeThresholdUnitTypes.MB };
            var typeModel = new DirectorySizeMonitorModel();
            typeModel.ItemModels.Add(item);
            dat.TemplateModels.Add(new TemplateModel { Id = 3, Name = "Logs size", TypeModel = typeModel });
            dat.ScheduleModels.Add(new ScheduleModel { Id = 1, Name = "Hourly" });
            Assert.True(dat.Save());

            // The saved bytes, read as UTF-8, must not contain the password in plain text.
            Assert.DoesNotContain("s3cret", Encoding.UTF8.GetString(File.ReadAllBytes(fi.FullName)));

            var read = new ExportDat(fi);
            var host = Assert.Single(read.HostModels);
            // The id is compared as 7u because the tuple's element types must match the model's
            // properties.
            Assert.Equal((7u, "srv1", true, "admin", "s3cret", "CORP"), (host.Id, host.Name, host.IsUnix, host.UserName, host.Pswd, host.Domain));
            Assert.Equal("Hourly", Assert.Single(read.ScheduleModels).Name);
            var template = Assert.Single(read.TemplateModels);
            var readItem = Assert.Single(Assert.IsType<DirectorySizeMonitorModel>(template.TypeModel).ItemModels);
            Assert.Equal("/var/log", readItem.Name);
            Assert.True(readItem.Recurse);
            Assert.Equal(new[] { "*.log" }, readItem.IncludeFiles.Items);
            Assert.Equal(5m, readItem.WarningSizeModel.MaxThreshold);
            Assert.Equal(SizeThresholdUnitTypes.MB, readItem.WarningSizeModel.MaxUnits);
            // No filters were added, so the reloaded file must have none.
            Assert.Empty(read.FilterModels);
        }

        [Fact]
        public void EvtParserReadsTheRecordsOfAnEvtFile()
        {
            var fileName = Path.Combine(folder, "app.evt");
            var t1 = new DateTime(2020, 3, 1, 10, 0, 0, DateTimeKind.Utc);
            var t2 = t1.AddMinutes(5);
            // Two accounts whose SID bytes XOR to the same value (S-1-5-21-1-2 and S-1-5-21-2-1).
            var sid1 = new byte[] { 1, 3, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0 };
            var sid2 = new byte[] { 1, 3, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0, 2, 0, 0, 0, 1, 0, 0, 0 };
            WriteEvt(fileName,
                MakeEntry(1, t1, 1000, EventLogEntryType.Warning, "MySrc", "HOSTA", new[] { "disk", "full" }, new byte[] { 1, 2, 3 }, sid1),
                MakeEntry(2, t2, 2000, EventLogEntryType.Error, "Other", "HOSTA", new string[0], new byte[0], sid2));

            var parser = new EvtParser("Application", fileName);
            Assert.Equal("HOSTA", parser.GetFirstHost());
            // A file that does not exist yields null from GetFirstHost rather than an exception.
            Assert.Null(new EvtParser("Application", Path.Combine(folder, "missing.evt")).GetFirstHost());
            parser.Open();
            var e1 = parser.GetNext();
            var e2 = parser.GetNext();
            // After the two written records the parser returns null.
            Assert.Null(parser.GetNext());
            parser.Close();

            // The parser reports times in local time: the stored UTC time is given kind
            // Unspecified and shifted by the current local offset. For example, 10:00 UTC with a
            // +01:00 offset is expected as 11:00.
            var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            Assert.Equal((1, "MySrc", "HOSTA", 1000u, EventLogEntryType.Warning), (e1.Id, e1.Source, e1.Host, e1.EventIdentifier, e1.Level));
            Assert.Equal(new[] { "disk", "full" }, e1.InsertionStrings);
            Assert.Equal(new byte[] { 1, 2, 3 }, e1.Data);
            Assert.Equal(DateTime.SpecifyKind(t1, DateTimeKind.Unspecified) + offset, e1.Date);
            Assert.Equal((2, "Other", 2000u, EventLogEntryType.Error), (e2.Id, e2.Source, e2.EventIdentifier, e2.Level));
            Assert.Empty(e2.InsertionStrings);
            // User holds the string form of each record's SID; the second check shows that the two
            // SIDs from the comment above are told apart.
            Assert.Equal((UserSidHelper.GetUserSidStr(sid1), UserSidHelper.GetUserSidStr(sid2)), (e1.User, e2.User));
            Assert.NotEqual(e1.User, e2.User);

            // A record read from the file is written back as the same bytes.
            var file = File.ReadAllBytes(fileName);
            // The first record starts right after the file header, so the reader's stream begins
            // at EvtHeader.SIZE.
            using (var br = new BinaryReader(new MemoryStream(file, EvtHeader.SIZE, file.Length - EvtHeader.SIZE)))
            using (var written = new MemoryStream())
            {
                var record = new EvtEntry(br);
                record.SerializeOut(new BinaryWriter(written));
                // Only the first record's bytes, rec.Length of them, are compared.
                Assert.Equal(file.Skip(EvtHeader.SIZE).Take((int)record.rec.Length), written.ToArray());
            }

            // With a start equal to the second record's time and a default end, only that record
            // is returned: the first is earlier, and a record at the start time is kept.
            parser.Open(DateTime.SpecifyKind(t2, DateTimeKind.Unspecified) + offset, default(DateTime));
            Assert.Equal("Other", parser.GetNext().Source);
            Assert.Null(parser.GetNext());
            parser.Dispose();
        }

        /// <summary>
        /// File > Open of a .evt file: EvtParser reads its entries into the file's document (EvtxPropertiesDocView), a row
        /// for each entry of the levels the viewer options show.
        /// </summary>
        [Fact]
        public void AnEvtFileOpenedInTheConsoleShowsItsEntriesOfTheLevelsChosen()
        {
            var fileName = Path.Combine(folder, "system.evt");
            var t1 = new DateTime(2020, 3, 1, 10, 0, 0, DateTimeKind.Utc);
            WriteEvt(fileName,
                MakeEntry(1, t1, 1000, EventLogEntryType.Warning, "MySrc", "HOSTA", new[] { "disk", "full" }, new byte[0]),
                MakeEntry(2, t1.AddMinutes(5), 2000, EventLogEntryType.Error, "Other", "HOSTA", new string[0], new byte[0]));

            EvtxPropertiesDocViewModel doc;
            using (var parser = new EvtParser("", new FileInfo(fileName)))
                doc = new LocalEventLogEntryDayCollectionDetailViewModel(parser, new EventLogViewerOptionsViewModel { Warning = false }).CreateDocViewModel();
            // The document's name is the path of the file it was read from.
            Assert.Equal(fileName, doc.ToString());
            // The column is found by its header text, so the source can be read from each row's
            // DisplayValues.
            var source = doc.DataTable.Columns.FindIndex(c => c.ColumnName == ServerManagerLibrary.Resources.SOURCE);
            Assert.Equal(new[] { "Other" }, doc.ItemVMs.Select(r => r.DisplayValues[source]));
        }

        private static void WriteEvt(string fileName, params EvtEntry[] records)
        {
            using (var bw = new BinaryWriter(File.Create(fileName)))
            {
                // EndOffset points just past the last record, and CurrentRecordNumber is the
                // number the next record would get; two records give 3.
                var header = new EvtHeader { EndOffset = (uint)(EvtHeader.SIZE + records.Sum(r => r.rec.Length)), CurrentRecordNumber = (uint)records.Length + 1 };
                header.SerializeOut(bw);
                foreach (var r in records)
                {
                    r.SerializeOut(bw);
                }
            }
        }

        /// <summary>
        /// A record laid out as the event log writes it: names, then the SID (empty unless given) on a DWORD
        /// boundary, the strings, the data, padding to a DWORD boundary and the trailing length.
        /// </summary>
        private static EvtEntry MakeEntry(uint number, DateTime utc, uint eventId, EventLogEntryType type, string source, string computer, string[] strings, byte[] data, byte[] sid = null)
        {
            // Without a SID the length is 0, so the strings start right where the SID would have.
            sid = sid ?? new byte[0];
            // UTF-16 size including the terminating NUL; "MySrc" gives (5 + 1) * 2 = 12 bytes.
            uint Bytes(string s) => (uint)(s.Length + 1) * 2;
            uint sidOffset = EvtRecord.SIZE + Bytes(source) + Bytes(computer);
            // The outer % 4 turns an offset that is already aligned into a pad of 0 rather than 4.
            // Every name size is even, so the pad is 0 or 2 bytes, which is 0 or 1 NUL character
            // in ComputerName.
            uint namePad = (4 - sidOffset % 4) % 4;
            sidOffset += namePad;
            uint stringOffset = sidOffset + (uint)sid.Length;
            uint dataOffset = stringOffset + (uint)strings.Sum(s => Bytes(s));
            uint end = dataOffset + (uint)data.Length;
            // The same padding rule applies after the data: an end of 103 gives a pad of 1, and an
            // end of 100 gives 0.
            uint pad = (4 - end % 4) % 4;
            // Whole seconds since the Unix epoch, which is how the record stores its times.
            var seconds = (uint)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var rec = new EvtRecord
            {
                Length = end + pad + 4,
                RecordNumber = number,
                TimeGenerated = seconds,
                TimeWritten = seconds,
                EventID = eventId,
                EventType = (ushort)type,
                NumStrings = (ushort)strings.Length,
                StringOffset = stringOffset,
                UserSidOffset = sidOffset,
                UserSidLength = (uint)sid.Length,
                DataLength = (uint)data.Length,
                DataOffset = dataOffset,
            };
            // The name padding goes after the computer name, so it is written as part of it.
            return new EvtEntry
            {
                rec = rec,
                SourceName = source,
                ComputerName = computer + new string('\0', (int)namePad / 2),
                UserSid = sid,
                Strings = strings,
                Data = data,
                Pad = new byte[pad],
            };
        }

        [Fact]
        public void DirectorySizeMonitorServiceMeasuresAFolderAndAppliesItsThresholds()
        {
            // Only *.log files outside "skipped" are counted: a.log, c.log and d.log give 1000 +
            // 2000 + 48 = 3048 bytes in three files, while b.txt fails the pattern and e.log lies
            // in the excluded folder.
            var root = Path.Combine(folder, "data");
            Directory.CreateDirectory(Path.Combine(root, "sub", "deeper"));
            Directory.CreateDirectory(Path.Combine(root, "skipped"));
            File.WriteAllBytes(Path.Combine(root, "a.log"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(root, "b.txt"), new byte[500]);
            File.WriteAllBytes(Path.Combine(root, "sub", "c.log"), new byte[2000]);
            File.WriteAllBytes(Path.Combine(root, "sub", "deeper", "d.log"), new byte[48]);
            File.WriteAllBytes(Path.Combine(root, "skipped", "e.log"), new byte[9999]);

            var item = new DirectorySizeMonitorItemModel(root) { Recurse = true };
            item.IncludeFiles.Add("*.log");
            item.ExcludeSubDirectories.Add("skipped");
            // 2 KB is 2048 bytes, and 3048 > 2048 raises a warning; the 1 MB critical limit is far
            // from being reached.
            item.WarningSizeModel = new DiskMonitorSizeModel { MaxEnabled = true, MaxOperandType = OperandTypes.GreaterThan, MaxThreshold = 2, MaxUnits = SizeThresholdUnitTypes.KB };
            item.CriticalSizeModel = new DiskMonitorSizeModel { MaxEnabled = true, MaxOperandType = OperandTypes.GreaterThan, MaxThreshold = 1, MaxUnits = SizeThresholdUnitTypes.MB };
            var model = new DirectorySizeMonitorModel();
            model.ItemModels.Add(item);
            var host = new HostModel("localhost") { IsUnix = true };

            // A null last result means there is nothing earlier to compare sizes with.
            var srm = Run(host, model, null);
            var result = Assert.IsType<DirectorySizeMonitorResultModel>(srm.ResultModel);
            var itemResult = Assert.IsType<DirectorySizeMonitorItemResultModel>(Assert.Single(result.Items).ResultModel);
            Assert.Equal((3, 3ul, 3048ul), (itemResult.DirectoryCount, itemResult.FileCount, itemResult.DirectorySize));
            Assert.Equal(ResultState.Warning, itemResult.State);
            // The monitor's overall state follows its one item's state.
            Assert.Equal(ResultState.Warning, result.State);
            Assert.Equal(2048ul, itemResult.DirectorySizeWarningThreshold);

            // A second run compares with the first: a growth of 100% passes a 50% change threshold.
            File.WriteAllBytes(Path.Combine(root, "sub", "f.log"), new byte[3048]);
            // With the warning limit off and the critical model using only a change threshold, the
            // growth from 3048 to 6096 bytes alone decides the state.
            item.WarningSizeModel.MaxEnabled = false;
            item.CriticalSizeModel = new DiskMonitorSizeModel { DeltaEnabled = true, DeltaThreshold = 50, DeltaUnits = SizeThresholdUnitTypes.Percent };
            // Passing the first run's result gives the service the size to compare with.
            var second = Run(host, model, srm);
            var secondItem = (DirectorySizeMonitorItemResultModel)((DirectorySizeMonitorResultModel)second.ResultModel).Items.Single().ResultModel;
            Assert.Equal(6096ul, secondItem.DirectorySize);
            Assert.Equal(ResultState.Critical, secondItem.State);

            // The result travels and is stored as bytes; it must read back the same.
            var copy = RoundTrip(second);
            var copyItem = (DirectorySizeMonitorItemResultModel)((DirectorySizeMonitorResultModel)copy.ResultModel).Items.Single().ResultModel;
            Assert.Equal((secondItem.Key, secondItem.FileName, 6096ul, 4ul, ResultState.Critical), (copyItem.Key, copyItem.FileName, copyItem.DirectorySize, copyItem.FileCount, copyItem.State));
            // The critical item carries an exception (its message is read here), and that message
            // must survive the byte round trip as well.
            Assert.Equal(secondItem.Exception.Message, copyItem.Exception.Message);
        }

        [Fact]
        public void DirectorySizeMonitorServiceReportsAMissingFolder()
        {
            var item = new DirectorySizeMonitorItemModel(Path.Combine(folder, "missing"));
            var model = new DirectorySizeMonitorModel();
            model.ItemModels.Add(item);
            var srm = Run(new HostModel("localhost") { IsUnix = true }, model, null);
            // A folder that does not exist makes the run fail with Error; the flag below turns the
            // same run into OK.
            Assert.Equal(ResultState.Error, srm.State);
            model.IgnoreFileSystemNotFoundErrors = true;
            Assert.Equal(ResultState.OK, Run(new HostModel("localhost") { IsUnix = true }, model, null).State);
        }

        /// <summary>A file below the root keeps its folder under the root in the archive, and is extracted into it.</summary>
        [Fact]
        public void ZipUtilKeepsTheFolderBelowTheRoot()
        {
            var root = Path.Combine(folder, "root");
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "sub", "a.txt"), "zipped");
            // Passing root as the base makes the entry's name the path relative to root, so the
            // archive keeps the "sub" folder.
            var zip = ZipUtil.Compress(Path.Combine(folder, "files.zip"), new[] { new FileInfo(Path.Combine(root, "sub", "a.txt")) }, root, "pw");
            var dest = Path.Combine(folder, "dest");
            // Decompress returns the path of the file it extracted.
            Assert.Equal(Path.Combine(dest, "sub", "a.txt"), ZipUtil.Decompress(zip, dest, "pw"));
            Assert.Equal("zipped", File.ReadAllText(Path.Combine(dest, "sub", "a.txt")));

            // Without a password the file goes into the folder asked for as well.
            zip = ZipUtil.Compress(Path.Combine(folder, "plain.zip"), new[] { new FileInfo(Path.Combine(root, "sub", "a.txt")) }, root, null);
            // A null password works for both Compress and Decompress.
            Assert.Equal(Path.Combine(folder, "plain", "sub", "a.txt"), ZipUtil.Decompress(zip, Path.Combine(folder, "plain"), null));
        }

        [Fact]
        public void TemplateTypeModelIsTheModelItsMonitorReads()
        {
            // The monitors' constructors look up their state, schedule and data provider through these
            // objects; a template with no id and no schedule finds no saved state and no schedule, and
            // one with no data provider takes the Primary one, which the providers object makes when it
            // is initialized, as at the service's start.
            var (monitors, schedules, providers) = (MonitorsObject.Instance, ServerManagerService.SchedulesObject.Instance, ServerManagerService.DataProvidersObject.Instance);
            new MonitorsObject(); new ServerManagerService.SchedulesObject(); new ServerManagerService.DataProvidersObject().Initialize(new XPlatformShared.Logger());
            try
            {
                // Distinct drops repeated values, since Enum.GetValues lists every name, including
                // names that share a value.
                foreach (var type in Enum.GetValues(typeof(TemplateTypes)).Cast<TemplateTypes>().Distinct())
                {
                    var typeModel = TemplateModel.CreateTypeModel(type);
                    // Types with no model of their own, such as All (checked below), are skipped.
                    if (typeModel == null)
                        continue;
                    // The monitor casts TypeModel (and a log template's inner model) to the class it reads.
                    var monitor = ServerManagerService.MonitorFactory.Create(new HostModel("localhost"), new TemplateModel(type) { TypeModel = typeModel }, DateTime.Now, null);
                    // Monitors with no result type, and log collection models whose result type
                    // belongs to their inner model, are not compared.
                    if (monitor.ResultType != ResultTypes.None && !(typeModel is BaseTemplateLogCollectionModel))
                        Assert.True(monitor.ResultType == typeModel.ResultType, $"{type}: {monitor.ResultType} {typeModel.ResultType}");
                }
                Assert.Null(TemplateModel.CreateTypeModel(TemplateTypes.All));
            }
            finally
            {
                (MonitorsObject.Instance, ServerManagerService.SchedulesObject.Instance, ServerManagerService.DataProvidersObject.Instance) = (monitors, schedules, providers);
            }
        }

        private static SResultModel Run(HostModel host, DirectorySizeMonitorModel model, SResultModel last)
        {
            // The same token source goes to both the file system service and the monitor service.
            var cts = new CancellationTokenSource();
            using (var service = new DirectorySizeMonitorService(null, host, model, last, new WindowsFileSystemService(host, cts), null, cts))
            {
                // The test waits synchronously for the run and returns its result.
                return service.ExecuteAsync().GetAwaiter().GetResult();
            }
        }

        private static SResultModel RoundTrip(SResultModel srm)
        {
            using (var ms = new MemoryStream())
            {
                // The writer is not disposed, because disposing it would close the memory stream
                // before it is read.
                var bw = new BinaryWriter(ms);
                srm.SerializeOut(bw);
                // Flush moves any buffered bytes into the stream, and resetting Position lets the
                // reader start from the first byte.
                bw.Flush();
                ms.Position = 0;
                return new SResultModel(new BinaryReader(ms));
            }
        }
    }
}
