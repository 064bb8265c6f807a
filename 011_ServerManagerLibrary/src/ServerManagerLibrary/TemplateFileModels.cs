/*
 * Holds the template models of the file-based monitors (certificate checks of signed files, text
 * log backups and folder consolidation) together with their result models. Every model writes
 * itself to a binary stream by letting the base class write its fields first and then appending
 * its own in a fixed order, and SerializeIn reads them back in exactly that order. A stream
 * written by one layout cannot be read by another, so a field added to one method must be added to
 * the other at the same position. FilesModel adds the UsePreviousDay flag to a mask list and is
 * reused by DigitalSignatureMonitorModel and TextLogBackupModel.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A list of file masks that a file monitor walks.
    /// </summary>
    [Serializable]
    public class FilesModel<IM> : FileSystemBaseModel<IM> where IM : NameItemModel
    {
        /// <summary>The masks name yesterday's date instead of today's.</summary>
        public bool UsePreviousDay { get; set; }

        public FilesModel() { }
        /// <summary>
        /// Restores the model from a stream through the base constructor rather than setting
        /// defaults.
        /// </summary>
        public FilesModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Base fields come first and UsePreviousDay is the last byte, so a subclass that adds
        /// fields writes and reads them after this flag.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            UsePreviousDay = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(UsePreviousDay);
        }
    }

    /// <summary>
    /// Checks the signing certificates of files: warns when one expires within Days days.
    /// </summary>
    [Serializable]
    public class DigitalSignatureMonitorModel : BaseTemplateTypeModel
    {
        /// <summary>
        /// Starts as an empty list rather than null because SerializeOut calls
        /// FilesModel.SerializeOut directly, and a null here would throw NullReferenceException.
        /// </summary>
        public FilesModel<NameItemModel> FilesModel { get; set; } = new FilesModel<NameItemModel>();
        /// <summary>
        /// Defaults to 30 for a new template; a template read from a stream takes the stored Int32
        /// instead.
        /// </summary>
        public int Days { get; set; } = 30;

        public DigitalSignatureMonitorModel() { }
        public DigitalSignatureMonitorModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Ties the template to the DigitalSignature result kind.
        /// </summary>
        public override ResultTypes ResultType => ResultTypes.DigitalSignature;

        /// <summary>
        /// The list is rebuilt from the reader, which replaces the instance created by the
        /// initializer, and Days follows it as a four-byte integer.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FilesModel = new FilesModel<NameItemModel>(br);
            Days = br.ReadInt32();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            FilesModel.SerializeOut(bw);
            bw.Write(Days);
        }
    }

    /// <summary>
    /// The certificate a file is signed with, as the console shows it.
    /// </summary>
    [Serializable]
    public class X509Certificate2Model : BaseModel
    {
        public string FileName { get; set; }
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string FriendlyName { get; set; }
        public string Thumbprint { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        /// <summary>The certificate itself (written as its raw data).</summary>
        public X509Certificate2 Certificate { get; set; }

        public X509Certificate2Model() { }
        public X509Certificate2Model(BinaryReader br) : base(br) { }

        /// <summary>
        /// Copies the display fields at creation, so the console can show them from the stream
        /// without opening the certificate again; the same certificate object is kept in
        /// Certificate and not cloned.
        /// </summary>
        public X509Certificate2Model(X509Certificate2 cert, string fileName)
        {
            FileName = fileName;
            Subject = cert.Subject;
            Issuer = cert.Issuer;
            FriendlyName = cert.FriendlyName;
            Thumbprint = cert.Thumbprint;
            NotBefore = cert.NotBefore;
            NotAfter = cert.NotAfter;
            Certificate = cert;
        }

        /// <summary>
        /// Reads fields in the order SerializeOut writes them. The dates come back from raw ticks,
        /// so their DateTimeKind becomes Unspecified: a NotAfter written as a Local time returns
        /// with the same ticks but no kind.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            FileName = br.ReadString();
            Subject = br.ReadString();
            Issuer = br.ReadString();
            FriendlyName = br.ReadString();
            Thumbprint = br.ReadString();
            NotBefore = new DateTime(br.ReadInt64());
            NotAfter = new DateTime(br.ReadInt64());
            // A false flag means no certificate was written and the property stays null. Otherwise
            // the next Int32 gives the byte count that ReadBytes takes, and the certificate is
            // rebuilt from that encoded data, which holds no private key.
            Certificate = br.ReadBoolean() ? new X509Certificate2(br.ReadBytes(br.ReadInt32())) : null;
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(FileName);
            bw.WriteString(Subject);
            bw.WriteString(Issuer);
            bw.WriteString(FriendlyName);
            bw.WriteString(Thumbprint);
            bw.Write(NotBefore.Ticks);
            bw.Write(NotAfter.Ticks);
            // The flag comes first so that a null certificate can also be written and read back.
            bw.Write(Certificate != null);
            if (Certificate != null)
            {
                // The length is written before the bytes so the reader knows how many bytes to
                // read.
                bw.Write(Certificate.RawData.Length);
                bw.Write(Certificate.RawData);
            }
        }
    }

    /// <summary>
    /// The certificate check of one file.
    /// </summary>
    [Serializable]
    public class DigitalSignatureMonitorItemResultModel : BaseFileResultModel
    {
        /// <summary>
        /// Written with the nullable-serializable stream helpers and cast back on read, so whatever
        /// the stream holds must be an X509Certificate2Model or the cast throws
        /// InvalidCastException.
        /// </summary>
        public X509Certificate2Model Model { get; set; }

        public DigitalSignatureMonitorItemResultModel() { }
        public DigitalSignatureMonitorItemResultModel(BinaryReader br) : base(br) { }
        public DigitalSignatureMonitorItemResultModel(string key) : base(key) { }
        public DigitalSignatureMonitorItemResultModel(string key, Exception ex) : base(key, ex) { }
        public DigitalSignatureMonitorItemResultModel(string key, string fileName) : base(key, fileName) { }
        public DigitalSignatureMonitorItemResultModel(string key, ResultState state, string message) : base(key, state, message) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Model = (X509Certificate2Model)br.ReadNullableSerializable();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(Model);
        }
    }

    /// <summary>
    /// The certificate checks of all files.
    /// </summary>
    [Serializable]
    public class DigitalSignatureMonitorResultModel : BaseListCollectionResultModel
    {
        public DigitalSignatureMonitorResultModel() { }
        public DigitalSignatureMonitorResultModel(BinaryReader br) : base(br) { }
        public DigitalSignatureMonitorResultModel(DigitalSignatureMonitorResultModel model) : base(model) { }
    }

    /// <summary>
    /// A text log file mask to back up: where to (DirectoryName), whether it is first
    /// consolidated (Clear), compressed, encrypted and signed, and how many days of files the
    /// source and the target keep.
    /// </summary>
    [Serializable]
    public class TextLogBackupItemModel : NameItemModel
    {
        /// <summary>
        /// The folder the backup goes to. The reader uses ReadString for this field, which throws
        /// on a stream that ends early.
        /// </summary>
        public string DirectoryName { get; set; }
        public bool Clear { get; set; }
        /// <summary>
        /// Defaults to true for a new item; an item read from a stream takes the stored flag
        /// instead.
        /// </summary>
        public bool Backup { get; set; } = true;
        public bool Compress { get; set; }
        public bool Encrypt { get; set; }
        public string EncryptKey { get; set; }
        public bool Sign { get; set; }
        public string SignCertificate { get; set; }
        public string SignCertificatePassword { get; set; }
        public bool SourceDeleteFiles { get; set; }
        /// <summary>
        /// An unsigned 16-bit count, so the range is 0 to 65535 days, and it takes two bytes in the
        /// stream.
        /// </summary>
        public ushort SourceMaxDays { get; set; }
        public bool TargetDeleteFiles { get; set; }
        public ushort TargetMaxDays { get; set; }

        public TextLogBackupItemModel() { }
        public TextLogBackupItemModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// After the base fields this reads four strings, seven one-byte booleans and two two-byte
        /// counts, so the fixed part is 7 + 4 = 11 bytes. The sequence must match SerializeOut
        /// field for field.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DirectoryName = br.ReadString();
            Clear = br.ReadBoolean();
            Backup = br.ReadBoolean();
            Compress = br.ReadBoolean();
            Encrypt = br.ReadBoolean();
            EncryptKey = br.ReadString();
            Sign = br.ReadBoolean();
            SignCertificate = br.ReadString();
            SignCertificatePassword = br.ReadString();
            SourceDeleteFiles = br.ReadBoolean();
            SourceMaxDays = br.ReadUInt16();
            TargetDeleteFiles = br.ReadBoolean();
            TargetMaxDays = br.ReadUInt16();
        }

        /// <summary>
        /// Writes the same thirteen fields in the same order that SerializeIn reads them.
        /// </summary>
        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(DirectoryName);
            bw.Write(Clear);
            bw.Write(Backup);
            bw.Write(Compress);
            bw.Write(Encrypt);
            bw.WriteString(EncryptKey);
            bw.Write(Sign);
            bw.WriteString(SignCertificate);
            bw.WriteString(SignCertificatePassword);
            bw.Write(SourceDeleteFiles);
            bw.Write(SourceMaxDays);
            bw.Write(TargetDeleteFiles);
            bw.Write(TargetMaxDays);
        }
    }

    /// <summary>
    /// The text log masks that a log backup template backs up (LogBackupModel.TypeModel).
    /// </summary>
    [Serializable]
    public class TextLogBackupModel : FilesModel<TextLogBackupItemModel>
    {
        /// <summary>
        /// Adds no fields of its own, so its stream layout is that of FilesModel: the base list
        /// followed by the UsePreviousDay byte.
        /// </summary>
        public TextLogBackupModel() { }
        public TextLogBackupModel(BinaryReader br) : base(br) { }
    }

    /// <summary>
    /// The backups of all files of a text log backup.
    /// </summary>
    [Serializable]
    public class TextLogBackupResultModel : BaseListCollectionResultModel
    {
        public TextLogBackupResultModel() { }
        public TextLogBackupResultModel(BinaryReader br) : base(br) { }
        /// <summary>
        /// Copying is left to the base class; this type adds no state of its own.
        /// </summary>
        public TextLogBackupResultModel(TextLogBackupResultModel model) : base(model) { }
    }
}

namespace ServerManagerLibrary
{
    /// <summary>
    /// A folder mask whose files are consolidated into DirectoryName (FileName names the output,
    /// with tags): copied or moved, optionally into one zip file, encrypted and signed, with the
    /// days of files that the source and the target keep.
    /// </summary>
    [Serializable]
    public class FileConsolidationItemModel : DirectoryItemModel
    {
        public string DirectoryName { get; set; }
        public string FileName { get; set; }
        public bool Move { get; set; }
        public bool Compress { get; set; }
        public bool SingleZipFile { get; set; }
        public bool Encrypt { get; set; }
        public string EncryptKey { get; set; }
        public bool Sign { get; set; }
        public string SignCertificate { get; set; }
        public string SignCertificatePassword { get; set; }
        public bool SourceDeleteFiles { get; set; }
        public ushort SourceMaxDays { get; set; }
        public bool TargetDeleteFiles { get; set; }
        public ushort TargetMaxDays { get; set; }
        public bool Verbose { get; set; }
        public bool WriteVerboseLog { get; set; }

        public FileConsolidationItemModel() { }
        public FileConsolidationItemModel(string name) : base(name) { }
        public FileConsolidationItemModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// After the base fields this reads sixteen fields: five strings, nine booleans of one byte
        /// and two ushorts of two bytes, so the fixed part is 9 + 4 = 13 bytes. Verbose and
        /// WriteVerboseLog come last, and new fields belong after them in both methods.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            DirectoryName = br.ReadString();
            FileName = br.ReadString();
            Move = br.ReadBoolean();
            Compress = br.ReadBoolean();
            SingleZipFile = br.ReadBoolean();
            Encrypt = br.ReadBoolean();
            EncryptKey = br.ReadString();
            Sign = br.ReadBoolean();
            SignCertificate = br.ReadString();
            SignCertificatePassword = br.ReadString();
            SourceDeleteFiles = br.ReadBoolean();
            SourceMaxDays = br.ReadUInt16();
            TargetDeleteFiles = br.ReadBoolean();
            TargetMaxDays = br.ReadUInt16();
            Verbose = br.ReadBoolean();
            WriteVerboseLog = br.ReadBoolean();
        }

        /// <summary>
        /// Keeps the same order as SerializeIn; moving one write shifts every later field and
        /// corrupts the values that are read.
        /// </summary>
        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(DirectoryName);
            bw.WriteString(FileName);
            bw.Write(Move);
            bw.Write(Compress);
            bw.Write(SingleZipFile);
            bw.Write(Encrypt);
            bw.WriteString(EncryptKey);
            bw.Write(Sign);
            bw.WriteString(SignCertificate);
            bw.WriteString(SignCertificatePassword);
            bw.Write(SourceDeleteFiles);
            bw.Write(SourceMaxDays);
            bw.Write(TargetDeleteFiles);
            bw.Write(TargetMaxDays);
            bw.Write(Verbose);
            bw.Write(WriteVerboseLog);
        }
    }

    /// <summary>
    /// Consolidates the files of folders into other folders.
    /// </summary>
    [Serializable]
    public class FileConsolidationModel : DirectorySystemBaseModel<FileConsolidationItemModel>
    {
        public FileConsolidationModel() { }
        public FileConsolidationModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Ties the template to the FileConsolidation result kind.
        /// </summary>
        public override ResultTypes ResultType => ResultTypes.FileConsolidation;
    }

    /// <summary>
    /// What the consolidation of one folder did: files copied, source and target files deleted
    /// (counts and sizes), and the output it wrote.
    /// </summary>
    [Serializable]
    public class FileConsolidationItemResultModel : BaseFileResultModel
    {
        /// <summary>
        /// Six unsigned 64-bit totals come first, 8 bytes each, so 48 bytes follow the base fields
        /// before the output name.
        /// </summary>
        public ulong NumberOfFilesCopied { get; set; }
        public ulong SizeOfFilesCopied { get; set; }
        public ulong NumberOfSourceFilesDeleted { get; set; }
        public ulong SizeOfSourceFilesDeleted { get; set; }
        public ulong NumberOfTargetFilesDeleted { get; set; }
        public ulong SizeOfTargetFilesDeleted { get; set; }
        public string OutputFileNameOrPath { get; set; }

        public FileConsolidationItemResultModel() { }
        public FileConsolidationItemResultModel(BinaryReader br) : base(br) { }
        public FileConsolidationItemResultModel(string key, string fileName) : base(key, fileName) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            NumberOfFilesCopied = br.ReadUInt64();
            SizeOfFilesCopied = br.ReadUInt64();
            NumberOfSourceFilesDeleted = br.ReadUInt64();
            SizeOfSourceFilesDeleted = br.ReadUInt64();
            NumberOfTargetFilesDeleted = br.ReadUInt64();
            SizeOfTargetFilesDeleted = br.ReadUInt64();
            // The output name uses the base class's nullable-string helper, unlike the item
            // models, which use ReadString. The reader and writer of this field must use the
            // matching pair.
            OutputFileNameOrPath = ReadNullableString(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(NumberOfFilesCopied);
            bw.Write(SizeOfFilesCopied);
            bw.Write(NumberOfSourceFilesDeleted);
            bw.Write(SizeOfSourceFilesDeleted);
            bw.Write(NumberOfTargetFilesDeleted);
            bw.Write(SizeOfTargetFilesDeleted);
            // Written last, after the six counters, and it mirrors the read above.
            WriteNullableString(bw, OutputFileNameOrPath);
        }
    }

    /// <summary>
    /// The consolidations of all folders.
    /// </summary>
    [Serializable]
    public class FileConsolidationResultModel : BaseListCollectionResultModel
    {
        public FileConsolidationResultModel() { }
        public FileConsolidationResultModel(BinaryReader br) : base(br) { }
    }
}
