using System;
using System.IO;

namespace ServerManagerLibrary
{
    public static class DataProviderTypesExtensions
    {
        /// <summary>
        /// The name of the kind of data provider as it is shown.
        /// </summary>
        public static string GetDescription(this DataProviderTypes type)
        {
            switch (type)
            {
                case DataProviderTypes.FileSystem: return "File System";
                case DataProviderTypes.SqlServer: return "SQL Server";
                case DataProviderTypes.SqlAzure: return "SQL Azure";
                case DataProviderTypes.MySql: return "MySQL";
                case DataProviderTypes.MariaDb: return "MariaDB";
                case DataProviderTypes.Oracle: return "Oracle";
                case DataProviderTypes.Sqlite: return "SQLite";
                case DataProviderTypes.ElasticSearch: return "Elasticsearch";
                default: return type.ToString();
            }
        }
    }

    /// <summary>
    /// How the service signs in to Elasticsearch: not at all, with a user and password, or with
    /// an API key.
    /// </summary>
    public enum ElasticAuthTypes : byte
    {
        NONE = 0,
        BASIC = 1,
        API_KEY = 2,
    }

    /// <summary>
    /// An Elasticsearch cluster: its address, the client certificate (a file path or a subject
    /// name in the certificate store) when Encrypt is set, and the sign-in.
    /// </summary>
    [Serializable]
    public class ElasticSearchDataProviderModel : BaseDataProviderModel
    {
        public string Uri { get; set; }
        public bool Encrypt { get; set; }
        public string CertificatePathOrName { get; set; }
        public ElasticAuthTypes AuthType { get; set; }
        public string User { get; set; }
        public string Pswd { get; set; }
        public string ApiKeyId { get; set; }
        public string ApiKey { get; set; }

        public ElasticSearchDataProviderModel() { }
        public ElasticSearchDataProviderModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Uri = br.ReadString();
            Encrypt = br.ReadBoolean();
            CertificatePathOrName = br.ReadString();
            AuthType = (ElasticAuthTypes)br.ReadByte();
            User = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            ApiKeyId = br.ReadString();
            ApiKey = CryptographyCommands.Decrypt(br.ReadString());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Uri);
            bw.Write(Encrypt);
            bw.WriteString(CertificatePathOrName);
            bw.Write((byte)AuthType);
            bw.WriteString(User);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.WriteString(ApiKeyId);
            bw.WriteString(CryptographyCommands.Encrypt(ApiKey));
        }
    }

    /// <summary>
    /// A folder that holds logs as files (the History and Audit stores). Unicode writes text as
    /// UTF-16 instead of UTF-8.
    /// </summary>
    [Serializable]
    public class FileSystemDataProviderModel : BaseDataProviderModel
    {
        public string Path { get; set; }
        public bool Unicode { get; set; }

        public FileSystemDataProviderModel() { }
        public FileSystemDataProviderModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Path = br.ReadString();
            Unicode = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Path);
            bw.Write(Unicode);
        }
    }
}
