/*
 * Two SNMP tools live here: a client that queries one host's agent and a parser that builds a
 * dictionary of OIDs and names from MIB text files. SnmpClient reads its settings from a HostModel
 * and resolves the host to a sorted address list. For get, get-next and walk it tries the
 * addresses in turn and returns the first success. Version 3 adds a discovery round and
 * authentication and privacy providers built from the model. SnmpMibParserService reads every file
 * in the MIB folder into two shared name and OID maps, seeded with fixed tree roots, and then
 * copies the OID-to-name map into SnmpMibDefinitions.Oids. A parent name resolves only when it was
 * defined earlier, so file order and definition order matter.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ServerManagerService {
    /// <summary>
    /// Reads the host name and SNMP settings at construction and resolves addresses again on every
    /// query. Each query builds a one-variable list and tries the resolved addresses in order.
    /// </summary>
    public class SnmpClient {
        /// <summary>
        /// Get-next from this OID returns the first variable the agent holds after it, so Test
        /// needs no knowledge of the agent's tree.
        /// </summary>
        private const string TEST_OID = "1.3";
        private readonly HostModel hostModel;
        private readonly SnmpClientModel model;
        private readonly Action<XPlatformShared.Level, string> logger;

        /// <summary>
        /// Any enum value outside the four cases falls back to V2.
        /// </summary>
        private static VersionCode ToVersionCode(SnmpVersionTypes type) {
            switch (type) {
                case SnmpVersionTypes.V1: {
                        return VersionCode.V1;
                    }
                case SnmpVersionTypes.V2: {
                        return VersionCode.V2;
                    }
                case SnmpVersionTypes.V2U: {
                        return VersionCode.V2U;
                    }
                case SnmpVersionTypes.V3: {
                        return VersionCode.V3;
                    }
            }
            return VersionCode.V2;
        }

        public ushort Timeout {
            get {
                // Reports 0 instead of failing when the host has no SNMP settings.
                if (model == null) {
                    return 0;
                }
                return model.Timeout;
            }
        }

        public SnmpClient(HostModel hostModel, Action<XPlatformShared.Level, string> logger) {
            this.hostModel = hostModel;
            // The settings reference is captured once, so a later replacement of
            // hostModel.SnmpClientModel is not seen by this instance.
            this.model = hostModel.SnmpClientModel;
            this.logger = logger;
        }

        private void Log(XPlatformShared.Level level, string message) {
            logger(level, "SnmpClient: " + message);
        }

        public ISnmpData GetData(string oid) {
            // Get either throws or returns a non-empty list, so First() cannot fail here; only the
            // first variable's value is returned.
            var result = Get(oid);
            return result.First().Data;
        }

        /// <summary>
        /// Exceptions from GetNext are not caught here and reach the caller.
        /// </summary>
        public void Test() {
            Log(XPlatformShared.Level.LOG, string.Format("{0}  {1}: {2}  {3}: {4}", Resources.CONNECTION_OPENING, Resources.HOST, hostModel.Name, Resources.PORT, model.Port));
            var res = GetNext(TEST_OID);
            var value = (res != null && res.Count > 0 ? res[0] : null);
            if (value != null) {
                Log(XPlatformShared.Level.LOG, string.Format("{0}", value));
            }
            else {
                Log(XPlatformShared.Level.LOG, Resources.SNMP_NO_VALUE);
            }
        }
        /// <summary>
        /// Versions 1, 2 and 2U use Messenger.Get with the read community; version 3 goes through
        /// GetV3Vars. A reply with no variables counts as a failure, and the next address is tried.
        /// </summary>
        public IList<Variable> Get(string oid) {
            var vList = new List<Variable>();
            var variable = new Variable(new ObjectIdentifier(oid));
            vList.Add(variable);
            List<IPAddress> ipAddress = GetIpAddresses();

            Exception error = null;
            foreach (IPAddress address in ipAddress) {
                try {
                    var receiver = new IPEndPoint(address, model.Port);
                    IList<Variable> variables;
                    if (model.Version != SnmpVersionTypes.V3) {
                        variables = Messenger.Get(ToVersionCode(model.Version), receiver, new OctetString(model.CommunityGet), vList, model.TimeoutTicks);
                    } else {
                        variables = GetV3Vars(vList, receiver);
                    }
                    // The thrown message is caught just below, so an empty reply becomes the
                    // stored error.
                    if (variables.Count < 1) {
                        throw new Exception(Resources.SNMP_NO_VALUE);
                    }
                    return variables;
                }
                catch (Exception ex) {
                    // Keeps the last failure. Unlike GetNext and Walk, Get also keeps going when
                    // there is only one address.
                    error = ex;
                }
            }
            // GetIpAddresses never returns an empty list, so the loop runs at least once and error
            // is set whenever nothing was returned; the null return is not reached.
            if (error != null) {
                throw error;
            }
            return null;
        }
        /// <summary>
        /// Uses the same per-address loop as Get, but keeps the first error, not the last. With
        /// exactly one address, the exception is rethrown at once with its original stack trace.
        /// </summary>
        public IList<Variable> GetNext(string oid) {
            var vList = new List<Variable>();
            var variable = new Variable(new ObjectIdentifier(oid));
            vList.Add(variable);

            var ipAddress = GetIpAddresses();
            Exception error = null;
            foreach (var address in ipAddress) {
                try {
                    if (XPlatformShared.Logger.Instance.LogDebug) {
                        Log(XPlatformShared.Level.DEBUG, string.Format("Getting {0} from {1} ...", oid, address));
                    }
                    var receiver = new IPEndPoint(address, model.Port);
                    IList<Variable> variables;
                    if (model.Version == SnmpVersionTypes.V3) {
                        variables = GetV3Vars(vList, new IPEndPoint(address, model.Port), true);
                    }
                    else {
                        // The request uses id 0 and the read community, and waits up to
                        // TimeoutTicks for a reply from this one endpoint.
                        ISnmpMessage response = new GetNextRequestMessage(0, ToVersionCode(model.Version), new OctetString(model.CommunityGet), vList).GetResponse(model.TimeoutTicks, receiver);

                        // A non-zero error status means the agent answered but refused.
                        // ErrorException carries the address and response along with the code.
                        int code = response.Pdu().ErrorStatus.ToInt32();
                        if (code != 0) {
                            throw ErrorException.Create(string.Format("{0}: {1}", Resources.ERROR, code), address, response);
                        }

                        // No count check here, so an empty variable list is returned as success.
                        variables = response.Pdu().Variables;
                    }
                    return variables;
                }
                catch (Exception ex) {
                    if ( ipAddress.Count == 1) {
                        throw;
                    }
                    if (error == null) {
                        error = ex;
                    }
                }
            }

            if (error != null) {
                throw error;
            }
            return null;
        }
        /// <summary>
        /// Version 3 needs a discovery round first. The report it returns carries the agent's
        /// engine parameters, which the request needs before it can be authenticated or encrypted.
        /// </summary>
        /// <summary>Sends a v3 get, or a get-next when next is set, and returns the response's variables.</summary>
        private IList<Variable> GetV3Vars(List<Variable> vList, IPEndPoint receiver, bool next = false) {
            // The providers are rebuilt and a new discovery is run on every call, so a version 3
            // query costs two round trips per address, each with the full timeout.
            IPrivacyProvider privacy = CreatePrivacyProvider();
            ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(model.TimeoutTicks, receiver);
            // The same discovery report and providers serve both request kinds; only the PDU type
            // differs, chosen by next.
            ISnmpMessage r = next
                ? new GetNextRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(this.model.UserName), vList, privacy, Messenger.MaxMessageSize, report)
                : (ISnmpMessage)new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(this.model.UserName), vList, privacy, Messenger.MaxMessageSize, report);
            var response = r.GetResponse(model.TimeoutTicks, receiver);
            // The error code's enum name becomes the exception message; unlike the v1/v2 path in
            // GetNext, no address or response is attached.
            ErrorCode code = response.Pdu().ErrorStatus.ToErrorCode();
            if (code != ErrorCode.NoError) {
                throw new Exception(code.ToString());
            }
            return response.Pdu().Variables;
        }

        /// <summary>
        /// Collects every variable inside the subtree under oid into a fresh list per address, so
        /// partial results from a failed address are dropped. Cancellation is rethrown at once
        /// without trying other addresses.
        /// </summary>
        public List<Variable> Walk(string oid, CancellationToken cancellationToken) {
            var vId = new ObjectIdentifier(oid);
            var ipAddress = GetIpAddresses();
            Exception error = null;
            foreach (var address in ipAddress) {
                try {
                    IPEndPoint receiver = new IPEndPoint(address, model.Port);
                    var variables = new List<Variable>();
                    if (model.Version == SnmpVersionTypes.V3) {
                        IPrivacyProvider privacy = CreatePrivacyProvider();
                        ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(model.TimeoutTicks, receiver);
                        // The version 3 walk is a bulk walk using the user name, an empty context
                        // name and the discovery report fetched just before.
                        Messenger.BulkWalk(ToVersionCode(model.Version), receiver, new OctetString(model.UserName), OctetString.Empty, vId, variables, model.TimeoutTicks, int.MaxValue, WalkMode.WithinSubtree, privacy, report, cancellationToken);
                    }
                    else {
                        // Versions 1 and 2 use a plain walk with the read community.
                        Messenger.Walk(ToVersionCode(model.Version), receiver, new OctetString(model.CommunityGet), vId, variables, model.TimeoutTicks, WalkMode.WithinSubtree, cancellationToken);
                    }


                    return variables;
                }
                catch (OperationCanceledException) {
                    throw;
                }
                catch (Exception ex) {
                    if (ipAddress.Count == 1) {
                        throw;
                    }
                    if (error == null) {
                        error = ex;
                    }
                }
            }
            if (error != null) {
                throw error;
            }
            return null;
        }
        /// <summary>
        /// A literal address is used as it is, IPv4 or IPv6. Any other name goes through DNS and
        /// keeps only IPv4 results.
        /// </summary>
        private List<IPAddress> GetIpAddresses() {
            var ipAddress = new List<IPAddress>();
            if (!IPAddress.TryParse(hostModel.Name, out IPAddress hostAddress)) {
                foreach (var address in Dns.GetHostAddresses(hostModel.Name).Where(address => address.AddressFamily == AddressFamily.InterNetwork)) {
                    ipAddress.Add(address);
                }
            }
            else {
                ipAddress.Add(hostAddress);
            }
            if (ipAddress.Count == 0) {
                // An empty result is an error, which lets every query loop rely on at least one
                // address.
                throw new Exception(Resources.SNMP_ERROR_IP);
            }
            ipAddress = ipAddress.OrderBy(i => i.ToString()).ToList();
            return ipAddress;
        }
        /// <summary>
        /// Picks the authentication provider by method, leaving the library default when no case
        /// matches. The privacy provider is then built on top of it, with the default, unencrypted
        /// provider when no privacy case matches.
        /// </summary>
        private IPrivacyProvider CreatePrivacyProvider() {
            IAuthenticationProvider auth = DefaultAuthenticationProvider.Instance;
            switch (model.AuthenticationMethod) {
                case AuthenticationMethodTypes.MD5: {
                        auth = new MD5AuthenticationProvider(new OctetString(model.AuthPswd));
                        break;
                    }
                case AuthenticationMethodTypes.SHA1: {
                        auth = new SHA1AuthenticationProvider(new OctetString(model.AuthPswd));
                        break;
                    }
                case AuthenticationMethodTypes.SHA256: {
                        auth = new SHA256AuthenticationProvider(new OctetString(model.AuthPswd));
                        break;
                    }
                case AuthenticationMethodTypes.SHA384: {
                        auth = new SHA384AuthenticationProvider(new OctetString(model.AuthPswd));
                        break;
                    }
                case AuthenticationMethodTypes.SHA512: {
                        auth = new SHA512AuthenticationProvider(new OctetString(model.AuthPswd));
                        break;
                    }
            }
            IPrivacyProvider privacy;
            switch (model.PrivacyMethod) {
                case PrivacyMethodTypes.AES: {
                        privacy = new BouncyCastleAESPrivacyProvider(new OctetString(model.PrivacyPswd), auth);
                        break;
                    }
                case PrivacyMethodTypes.AES192: {
                        privacy = new BouncyCastleAES192PrivacyProvider(new OctetString(model.PrivacyPswd), auth);
                        break;
                    }
                case PrivacyMethodTypes.AES256: {
                        privacy = new BouncyCastleAES256PrivacyProvider(new OctetString(model.PrivacyPswd), auth);
                        break;
                    }
                case PrivacyMethodTypes.DES: {
                        privacy = new BouncyCastleDESPrivacyProvider(new OctetString(model.PrivacyPswd), auth);
                        break;
                    }
                default: {
                        privacy = new DefaultPrivacyProvider(auth);
                        break;
                    }
            }

            return privacy;
        }
    }

    /// <summary>
    /// Builds name and OID maps across all MIB files. The maps live on the instance, so a name
    /// defined in an earlier file can be the parent of one in a later file. The first definition of
    /// a name or OID wins.
    /// </summary>
    public class SnmpMibParserService {
        private CancellationTokenSource cts;
        /// <summary>
        /// Fixed roots used to resolve a definition's parent before any file has supplied it.
        /// </summary>
        private Dictionary<string, string> KnownNameOids = new Dictionary<string, string>() {
          { "iso", "1" },
          { "org", "1.3" },
          { "dod", "1.3.6" },
          { "internet", "1.3.6.1" },
          { "directory", "1.3.6.1.1" },
          { "mgmt", "1.3.6.1.2" },
          { "mib-2", "1.3.6.1.2.1" },
          { "experimental", "1.3.6.1.3" },
          { "enterprises", "1.3.6.1.4.1" },
          { "security", "1.3.6.1.5" },
          { "snmpV2", "1.3.6.1.6" },
          { "mail", "1.3.6.1.7" },
          { "features", "1.3.6.1.8" }
      };
        /// <summary>
        /// Maps a definition name to its dotted OID; used to resolve parents.
        /// </summary>
        private Dictionary<string, string> ObjectNames = new Dictionary<string, string>();
        /// <summary>
        /// Maps a dotted OID to its name; this is the only map copied out by LoadMibFiles.
        /// </summary>
        private Dictionary<string, string> ObjectIdentifiers = new Dictionary<string, string>();

        private readonly string COLONS_BEGIN = @"::= {";
        private readonly string COLONS_END = @"}";
        /// <summary>
        /// Lengths of the two markers above, used by ParseOid to cut out the brace contents.
        /// </summary>
        private readonly int COLONS_BEGIN_LENGTH = 5;
        private readonly int COLONS_END_LENGTH = 1;
        private XPlatformShared.IBaseLogger logger;


        public SnmpMibParserService(CancellationTokenSource cts, XPlatformShared.IBaseLogger logger) {
            this.cts = cts;
            this.logger = logger;

        }
        /// <summary>
        /// Files are read in GetFiles order, and errors are logged per file. The cancellation
        /// exception is caught the same way, so after cancellation each remaining file logs and is
        /// skipped, and the merge still runs. The merge keeps entries already present in
        /// SnmpMibDefinitions.Oids.
        /// </summary>
        public void LoadMibFiles() {
            DirectoryInfo di = new DirectoryInfo(CBPath.MibPath);
            if (di.Exists) {
                foreach (var fi in di.GetFiles()) {
                    try {
                        cts.Token.ThrowIfCancellationRequested();
                        Parse(fi);
                    }
                    catch (Exception ex) {
                        logger.Log(XPlatformShared.Level.ERROR, "SnmpMibParserService: " + ex.Message);
                    }
                }
            }
            foreach (var item in ObjectIdentifiers) {
                if (!SnmpMibDefinitions.Oids.ContainsKey(item.Key)) {
                    SnmpMibDefinitions.Oids.Add(item.Key, item.Value);
                }
            }
        }
        /// <summary>
        /// Scans a file line by line and hands each definition's first line to ParseSection. The
        /// counter i tracks lines read and is shared with ParseSection by reference.
        /// </summary>
        private void Parse(FileInfo fi) {
            int i = 0;

            using (StreamReader sr = new StreamReader(fi.FullName)) {
                string line = sr.ReadLine();


                while (line != null) {
                    cts.Token.ThrowIfCancellationRequested();


                    if (string.IsNullOrEmpty(line)) {
                        line = sr.ReadLine();
                        i += 1;
                        continue;
                    }

                    // Lines starting with "--" are MIB comments.
                    if (line.Trim().StartsWith("--")) {
                        line = sr.ReadLine();
                        i += 1;
                        continue;
                    }

                    // The IMPORTS list runs up to the first ";" and names macros, not definitions.
                    if (line.Trim().StartsWith("IMPORTS")) {
                        // The line holding ";" is dropped by the ReadLine after this loop. With no
                        // ";" the loop ends at end of file, and the next ReadLine returns null
                        // again.
                        while (line != null && line.IndexOf(';') == -1) {
                            line = sr.ReadLine();
                            i += 1;
                        }
                        line = sr.ReadLine();
                        i += 1;
                        continue;
                    }


                    // Only the first keyword that matches a line is used. ParseSection reads on
                    // until the definition's "::=" clause, and Parse resumes with the line after
                    // it.
                    if (line.IndexOf("MODULE-IDENTITY") > -1) {
                        ParseSection(sr, line, ref i);
                        line = sr.ReadLine();
                        i += 1;
                        continue;
                    }


                    if (line.IndexOf("OBJECT IDENTIFIER") > -1) {
                        ParseSection(sr, line, ref i);
                        line = sr.ReadLine();
                        i += 1;
                        continue;
                    }


                    if (line.IndexOf("OBJECT-TYPE") > -1) {
                        ParseSection(sr, line, ref i);
                        line = sr.ReadLine();
                        i += 1;
                        continue;
                    }


                    if (line.IndexOf("OBJECT-GROUP") > -1) {
                        //https://mibbrowser.online/2019/10/14/object-type-definition/
                        //objectLabel OBJECT IDENTIFIER ::= { parentObjectLabel 1 }
                        ParseSection(sr, line, ref i);
                        line = sr.ReadLine();
                        i += 1;
                        continue;
                    }

                    line = sr.ReadLine();
                    i += 1;
                }
            }
        }






        /// <summary>
        /// A two-word body becomes one [parent, arc] pair. Longer bodies turn each word but the
        /// last into a name/value pair, and the last word into a [null, arc] chunk.
        /// </summary>
        private List<string[]> ParseOid(string line) {
            /*
             "::= {mgmt 1}"
           mgmt and 1 are a "chunk" of the complete oid.
             chunk.0 = mgmt
             chunk.1 = 1
             Also
             chunk is also parsed to check if it has a description
             eg 'applProtoRecvCalls(5)' is parsed into 2 chunks.
             applProtoRecvCalls and 5
            */
            List<string[]> chunks = new List<string[]>();

            // A missing marker throws InvalidDataException, which LoadMibFiles logs, so the rest
            // of that file is abandoned.
            int BEGIN_OFFSET = line.IndexOf(COLONS_BEGIN);
            if (BEGIN_OFFSET == -1) {
                throw new InvalidDataException();
            }

            int END_OFFSET = line.IndexOf(COLONS_END);
            if ((END_OFFSET == -1)) {
                throw new InvalidDataException();
            }

            int start = BEGIN_OFFSET + COLONS_BEGIN_LENGTH;
            // END_OFFSET is only checked for presence; the length assumes "}" is the line's last
            // character. For "sys ::= { mib-2 1 }" (19 chars): BEGIN_OFFSET 4, start 9, length
            // 19-9-1 = 9, giving " mib-2 1 ", which trims to "mib-2 1".
            int length = line.Length - (BEGIN_OFFSET + COLONS_BEGIN_LENGTH) - COLONS_END_LENGTH;
            line = line.Substring(start, length).Trim();
            string[] oids = line.Split(' ');
            // "mib-2 1" splits into ["mib-2", "1"] and is kept as one chunk.
            if (oids.Length == 2) {
                chunks.Add(oids);
            }
            //Normal parse
            else {
                // "foo bar(2) 5" yields [foo, 1], [bar, 2], then [null, 5] for the last word.
                for (int i = 0; i < oids.Length - 1; i++) {
                    string id = oids[i];
                    int index = id.IndexOf('(');
                    int index2 = id.IndexOf(')');
                    string name;
                    string value;
                    if (index == -1 || index2 == -1) {
                        name = id;
                        // A word without parentheses gets arc "1".
                        value = "1";
                    }
                    else {
                        name = id.Substring(0, index);
                        // Takes the text between "(" and the word's last character, so ")" must
                        // end the word.
                        value = id.Substring(index + 1, id.Length - (index + 1) - 1);
                    }

                    chunks.Add(new string[] { name, value });

                    if (i == oids.Length - 2) {
                        chunks.Add(new string[] { null, oids[i + 1] });
                    }

                }
            }
            return chunks;
        }

        /// <summary>
        /// Takes the first word of the definition's first line as its name, then reads until a line
        /// containing "::= {". That clause is resolved to a dotted OID and recorded in both maps,
        /// with the first entry kept.
        /// </summary>
        private void ParseSection(StreamReader sr, string line, ref int i) {
            string name = null;
            while (line != null) {
                line = line.Trim();
                // After a clause that spans lines, a blank line ends the section.
                if (line == string.Empty) {
                    return;
                }
                // A line holding only these words has no name in front of it.
                if (line == "OBJECT IDENTIFIER") {
                    return;
                }

                if (string.IsNullOrEmpty(name)) {
                    int index = line.IndexOf('\t');
                    int index2 = line.IndexOf(' ');
                    // The name ends at the earlier of the first tab or space; a line with neither
                    // ends the section.
                    if (index > -1 && (index2 == -1 || index < index2)) {
                        index2 = index;
                    }
                    if (index2 <= -1) {
                        return;
                    }
                    name = line.Substring(0, index2);
                }
                if (line.IndexOf(@"::= {") > -1) {
                    List<string[]> chunks = ParseOid(line);
                    string oid = null;
                    for (int c = 0; c < chunks.Count; c++) {
                        var chunk = chunks[c];
                        // The first chunk's parent is looked up as a fixed root, then as a name
                        // parsed earlier, and otherwise treated as a root itself. Example: "system
                        // OBJECT IDENTIFIER ::= { mib-2 1 }" gives 1.3.6.1.2.1 + ".1" =
                        // 1.3.6.1.2.1.1 under "system".
                        if (c == 0) {
                            if (KnownNameOids.ContainsKey(chunk[0])) {
                                oid = KnownNameOids[chunk[0]] + "." + chunk[1];
                                if (!ObjectNames.ContainsKey(name)) {
                                    ObjectNames.Add(name, oid);
                                }
                                if (!ObjectIdentifiers.ContainsKey(oid)) {
                                    ObjectIdentifiers.Add(oid, name);
                                }
                                // The name is cleared once it has been used for the resolved OID.
                                name = null;
                            }
                            else if (ObjectNames.ContainsKey(chunk[0])) {
                                oid = ObjectNames[chunk[0]] + "." + chunk[1];
                                if (!ObjectNames.ContainsKey(name)) {
                                    ObjectNames.Add(name, oid);
                                }
                                if (!ObjectIdentifiers.ContainsKey(oid)) {
                                    ObjectIdentifiers.Add(oid, name);
                                }
                                name = null;
                            }
                            else {
                                // An unknown parent is registered under its own name with just its
                                // arc as the whole OID, and later children hang off that short
                                // OID.
                                oid = chunk[1];
                                if (!ObjectNames.ContainsKey(chunk[0])) {
                                    ObjectNames.Add(chunk[0], oid);
                                }
                                if (!ObjectIdentifiers.ContainsKey(oid)) {
                                    ObjectIdentifiers.Add(oid, chunk[0]);
                                }
                            }
                        }
                        else {
                            // Each later chunk adds one arc. The trailing null-named chunk takes
                            // the section name; if the first chunk already cleared it, the method
                            // returns without recording that arc. With section name x, "foo bar(2)
                            // 5" records foo = 1, bar = 1.2 and x = 1.2.5.
                            oid = oid + "." + chunk[1];
                            if (chunk[0] == null) {
                                chunk[0] = name;
                            }
                            if (chunk[0] == null) {
                                return;
                            }
                            if (!ObjectNames.ContainsKey(chunk[0])) {
                                ObjectNames.Add(chunk[0], oid);
                            }
                            if (!ObjectIdentifiers.ContainsKey(oid)) {
                                ObjectIdentifiers.Add(oid, chunk[0]);
                            }

                        }
                    }
                    name = null;
                    // A clause closed on this line ends the section. Otherwise reading goes on
                    // with name cleared, so the next line's first word starts a new name.
                    if (line.EndsWith("}")) {
                        return;
                    }
                    line = sr.ReadLine();
                    i += 1;
                }
                else {
                    line = sr.ReadLine();
                    i += 1;
                    // Until a clause appears, lines are skipped up to one containing "::= ", and
                    // end of file ends the section.
                    while (line != null && !line.Contains("::= ")) {
                        line = sr.ReadLine();
                        i += 1;
                        if (line == null) {
                            return;
                        }
                    }

                }
            }
        }
    }

}
