using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.Protocols;
using Xunit;

namespace ServerManager.Tests.Service
{
    /// <summary>
    /// Issue 12: the rest of the service. The Server Manager 2018 upgrade runs when the service starts
    /// and finds the old product's data folder.
    /// </summary>
    [Collection("Service")]
    public class UpgradeAndToolsTests
    {
        private const string HOSTS_OBJECT_ID = "5B0E60D6C1A94B0C9B1B3F8E2A7D4C11";
        private const string EMAIL_OBJECT_ID = "28958E4471EC469FBCF55932F279FAD4";
        private const string SNMP_TRAP_SERVER_OBJECT_ID = "403F99B5E06F478788F245095B343549";
        private const string SYSLOG_SERVER_OBJECT_ID = "3EDE9FBA047A48BC9F57DCF854E23F15";

        private static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio");

        /// <summary>
        /// A 2018 data folder (a host, a ping template and their link, in the 2018 .dat format) is
        /// upgraded at the start: the host, the template with its settings and the link are read back
        /// through the objects. The upgrade also overwrites the mail, SNMP trap and syslog settings,
        /// so the test puts back what the service had.
        /// </summary>
        [Fact]
        public async Task OldDataFolderIsUpgradedAtStart()
        {
            string user = "upg" + Guid.NewGuid().ToString("N").Substring(0, 8), password = Guid.NewGuid().ToString("N");
            WinAuthUserStore.SetUser(Path.Combine(DataDirectory, "Server Manager 2022", "Users.xml"), user, null, password, "Administrators");
            string name = "upgrade-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var legacyDirectory = Path.Combine(DataDirectory, "Server Manager");
            Assert.False(Directory.Exists(legacyDirectory), legacyDirectory + " is there before the test");

            var lockFile = Path.Combine(Path.GetTempPath(), $"sms-test-{Guid.NewGuid():N}.lock");
            object email, snmp, syslog;
            var process = ServiceStartTests.Start(lockFile, new StringBuilder());
            try
            {
                var (client, roap, _) = ServiceStartTests.SignIn(user, password);
                email = await roap.InvokeMethodAsync(Object(roap, EMAIL_OBJECT_ID), "ReadEx", new object[] { this });
                snmp = await roap.InvokeMethodAsync(Object(roap, SNMP_TRAP_SERVER_OBJECT_ID), "Read", new object[] { this });
                syslog = await roap.InvokeMethodAsync(Object(roap, SYSLOG_SERVER_OBJECT_ID), "Read", new object[] { this });
                client.Close();
            }
            finally
            {
                ServiceStartTests.Stop(process, lockFile);
            }

            try
            {
                Directory.CreateDirectory(legacyDirectory);
                WriteDat(legacyDirectory, "hosts.dat", 17, bw =>
                {
                    WritePkIdDat(bw);
                    bw.Write(1);
                    WriteGroupAssignment(bw, 7, name);
                    bw.Write((byte)1);
                    bw.Write("alias of " + name);
                    WriteEnableDisable(bw);
                    bw.Write(false);
                    bw.Write(string.Empty);
                    bw.Write(string.Empty);
                    bw.Write(string.Empty);
                    bw.Write(false);
                    bw.Write(0u);
                    bw.Write((byte)0);
                });
                WriteDat(legacyDirectory, "templates.dat", 25, bw =>
                {
                    WritePkIdDat(bw);
                    bw.Write(1);
                    WriteGroupAssignment(bw, 9, name);
                    bw.Write((byte)2);
                    WriteEnableDisable(bw);
                    bw.Write(false);
                    bw.Write((ushort)1001);
                    // The base template, its schedules, exclusions, history, error actions and action ids.
                    bw.Write((byte)1);
                    bw.Write((byte)1);
                    bw.Write(true);
                    bw.Write((byte)1);
                    bw.Write(0u);
                    bw.Write(false);
                    bw.Write(0u);
                    bw.Write((byte)1);
                    bw.Write((ushort)0);
                    bw.Write(true);
                    bw.Write((ushort)30);
                    bw.Write((byte)1);
                    WriteFkIds(bw);
                    bw.Write((byte)1);
                    bw.Write(false);
                    bw.Write(false);
                    bw.Write(0u);
                    bw.Write((byte)1);
                    bw.Write(false);
                    WriteFkIds(bw);
                    WriteFkIds(bw);
                    // The server monitor's error rate, then the ping settings.
                    bw.Write((byte)1);
                    bw.Write((byte)1);
                    bw.Write(false);
                    bw.Write((ushort)3);
                    bw.Write((ushort)15);
                    bw.Write((byte)1);
                    bw.Write((byte)1);
                    bw.Write(1234);
                    bw.Write(64);
                });
                WriteDat(legacyDirectory, "hosttemplatelinks.dat", 19, bw =>
                {
                    bw.Write(1);
                    bw.Write(7u);
                    bw.Write(1);
                    bw.Write(9u);
                });

                process = ServiceStartTests.Start(lockFile, new StringBuilder());
                try
                {
                    var (client, roap, templates) = ServiceStartTests.SignIn(user, password);
                    var hosts = Object(roap, HOSTS_OBJECT_ID);
                    try
                    {
                        var host = ((HostModel[])await roap.InvokeMethodAsync(hosts, "Read", new object[] { this })).Single(h => h.Name == name);
                        Assert.Equal("alias of " + name, host.Alias);
                        var template = ((TemplateModel[])await roap.InvokeMethodAsync(templates, "Read", new object[] { this })).Single(t => t.Name == name);
                        Assert.Equal(TemplateTypes.PingMonitor, template.Type);
                        Assert.Equal(1234, ((PingMonitorModel)template.TypeModel).Timeout);
                        Assert.Equal(64, ((PingMonitorModel)template.TypeModel).BufferLength);
                        var links = (AssignmentsModel)await roap.InvokeMethodAsync(hosts, "ReadHostTemplateLinks", new object[] { this });
                        Assert.Contains(template.Id, links.Links[host.Id]);
                        await roap.InvokeMethodAsync(hosts, "Delete", new object[] { this, host.Id });
                        await roap.InvokeMethodAsync(templates, "Delete", new object[] { this, template.Id });
                    }
                    finally
                    {
                        await roap.InvokeMethodAsync(Object(roap, EMAIL_OBJECT_ID), "UpdateEx", new object[] { this, email });
                        await roap.InvokeMethodAsync(Object(roap, SNMP_TRAP_SERVER_OBJECT_ID), "Update", new object[] { this, snmp });
                        await roap.InvokeMethodAsync(Object(roap, SYSLOG_SERVER_OBJECT_ID), "Update", new object[] { this, syslog });
                        client.Close();
                    }
                }
                finally
                {
                    ServiceStartTests.Stop(process, lockFile);
                }
            }
            finally
            {
                Directory.Delete(legacyDirectory, true);
            }
        }

        private static ObjectInterfaceDefinition Object(RemoteObjectAccessProtocolClient roap, string id)
        {
            return roap.GetInterfaceDefinitions().Single(d => d.ObjectInterface.Id == id);
        }

        /// <summary>A 2018 .dat file: its version and file type, then the content.</summary>
        private static void WriteDat(string directory, string fileName, byte fileType, Action<BinaryWriter> content)
        {
            using (var bw = new BinaryWriter(File.Create(Path.Combine(directory, fileName)), Encoding.UTF8))
            {
                bw.Write((byte)1);
                bw.Write(fileType);
                content(bw);
            }
        }

        private static void WritePkIdDat(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write(100u);
        }

        /// <summary>The id and name of a 2018 item, its description and (no) groups.</summary>
        private static void WriteGroupAssignment(BinaryWriter bw, uint id, string name)
        {
            bw.Write((byte)1);
            bw.Write(id);
            bw.Write(name);
            bw.Write((byte)1);
            bw.Write(string.Empty);
            WriteFkIds(bw);
        }

        private static void WriteFkIds(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write(0);
        }

        private static void WriteEnableDisable(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write(true);
            bw.Write(false);
            bw.Write(0u);
            bw.Write((byte)1);
        }
    }
}
