using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Where a log repository keeps its entries. The other spellings are aliases.
    /// </summary>
    public enum DataProviderTypes : byte
    {
        FileSystem = 0,
        SqlServer = 1,
        SqlAzure = 2,
        MySql = 3,
        MariaDb = 4,
        Oracle = 5,
        Sqlite = 6,
        ElasticSearch = 7,

        Filesystem = FileSystem,
        SQLSERVER = SqlServer,
        MySQL = MySql,
        MYSQL = MySql,
        SQLITE = Sqlite,
    }

    /// <summary>
    /// A database a log repository or report reads and writes; Host and Database name it.
    /// </summary>
    public interface IDataProvider
    {
        string Host { get; }

        string Database { get; }
    }

    /// <summary>
    /// A data provider: its kind and the connection settings of that kind (TypeModel, written
    /// with its type name).
    /// </summary>
    [Serializable]
    public class DataProviderModel : BaseGroupAssignmentModel
    {
        /// <summary>What the provider is for (not saved).</summary>
        public string Description { get; set; }
        
        public DataProviderTypes Type { get; set; }

        private BaseDataProviderModel typeModel;
        /// <summary>
        /// The connection settings; their Parent is this model.
        /// </summary>
        public BaseDataProviderModel TypeModel
        {
            get => typeModel;
            set
            {
                typeModel = value;
                if (typeModel != null)
                    typeModel.Parent = this;
            }
        }

        public DataProviderModel() { }
        public DataProviderModel(BinaryReader br) : base(br) { }

        /// <summary>A copy, made by writing the model out and reading it back.</summary>
        public DataProviderModel(DataProviderModel model)
        {
            Copy(model);
            IsDirty = false;
        }

        /// <summary>
        /// A provider of that kind with the default settings of the kind.
        /// </summary>
        public DataProviderModel(DataProviderTypes type)
        {
            Type = type;
            switch (type)
            {
                case DataProviderTypes.FileSystem: TypeModel = new FileSystemDataProviderModel(); break;
                case DataProviderTypes.SqlServer: TypeModel = new SqlServerDataProviderModel(); break;
                case DataProviderTypes.MySql: TypeModel = new MySqlDataProviderModel(); break;
                case DataProviderTypes.Sqlite: TypeModel = new SqliteDataProviderModel(); break;
                case DataProviderTypes.ElasticSearch: TypeModel = new ElasticSearchDataProviderModel(); break;
                default: throw new NotImplementedException(type.ToString());
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Type = (DataProviderTypes)br.ReadByte();
            TypeModel = (BaseDataProviderModel)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write((byte)Type);
            bw.WriteNullableSerializable(TypeModel);
        }
    }

    /// <summary>
    /// Connection settings every data provider has: timeouts in seconds.
    /// </summary>
    [Serializable]
    public abstract class BaseDataProviderModel : BaseModel
    {
        public int ConnectionTimeout { get; set; } = 30;
        public int CommandTimeout { get; set; } = 60;
        /// <summary>
        /// What the provider is used for (Primary, Archive, History, Audit...).
        /// </summary>
        public DataProviderRoleTypes Role { get; set; }

        /// <summary>
        /// The data provider these settings belong to (not written; set by DataProviderModel).
        /// </summary>
        [field: NonSerialized]
        public DataProviderModel Parent { get; set; }

        /// <summary>
        /// The name a new provider gets: its role (Primary, Archive, History, Audit).
        /// </summary>
        public virtual string DefaultName => Role.ToString();

        protected BaseDataProviderModel() { }
        protected BaseDataProviderModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ConnectionTimeout = br.ReadInt32();
            CommandTimeout = br.ReadInt32();
            Role = (DataProviderRoleTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(ConnectionTimeout);
            bw.Write(CommandTimeout);
            bw.Write((byte)Role);
        }
    }

    [Serializable]
    public class SqlServerDataProviderModel : BaseDataProviderModel
    {
        public string Host { get; set; }
        public string Database { get; set; }
        public bool IntegratedSecurity { get; set; }
        public string UserName { get; set; }
        public string Pswd { get; set; }
        public bool Encrypt { get; set; }
        /// <summary>
        /// Store text columns as Unicode (nvarchar).
        /// </summary>
        public bool Unicode { get; set; } = true;
        public int MaxPoolSize { get; set; } = 100;
        /// <summary>
        /// Chain the rows of the log tables by hash, so changed or removed rows can be found.
        /// </summary>
        public bool HashMode { get; set; }

        public SqlServerDataProviderModel() { }
        public SqlServerDataProviderModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = br.ReadString();
            Database = br.ReadString();
            IntegratedSecurity = br.ReadBoolean();
            UserName = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            Encrypt = br.ReadBoolean();
            Unicode = br.ReadBoolean();
            MaxPoolSize = br.ReadInt32();
            HashMode = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Host);
            bw.WriteString(Database);
            bw.Write(IntegratedSecurity);
            bw.WriteString(UserName);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.Write(Encrypt);
            bw.Write(Unicode);
            bw.Write(MaxPoolSize);
            bw.Write(HashMode);
        }
    }

    [Serializable]
    public class MySqlDataProviderModel : BaseDataProviderModel
    {
        public string Host { get; set; }
        public string Database { get; set; }
        public string UserName { get; set; }
        public string Pswd { get; set; }
        /// <summary>
        /// Chain the rows of the log tables by hash, so changed or removed rows can be found.
        /// </summary>
        public bool HashMode { get; set; }

        public MySqlDataProviderModel() { }
        public MySqlDataProviderModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Host = br.ReadString();
            Database = br.ReadString();
            UserName = br.ReadString();
            Pswd = CryptographyCommands.Decrypt(br.ReadString());
            HashMode = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Host);
            bw.WriteString(Database);
            bw.WriteString(UserName);
            bw.WriteString(CryptographyCommands.Encrypt(Pswd));
            bw.Write(HashMode);
        }
    }

    [Serializable]
    public class SqliteDataProviderModel : BaseDataProviderModel
    {
        /// <summary>
        /// The database file.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The database's name: the file's name.
        /// </summary>
        public string Database => System.IO.Path.GetFileName(Path);

        public SqliteDataProviderModel() { }
        public SqliteDataProviderModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Path = br.ReadString();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Path);
        }
    }
}
