/*
 * Identifies one log repository by its data provider, host and log name, and works as a value key
 * because Equals and GetHashCode both use the provider Id, Host and Log. It can be written to a
 * binary stream and rebuilt from one, where the provider is stored as its Id and looked up again
 * through DataProvidersObject. The display properties add the provider name only for providers
 * other than the primary one.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.IO;

namespace ServerManagerService
{
    public class GenericRepositoryId
    {
        public DataProviderModel DataProviderModel;
        public string Host;
        public string Log;
        public LogTypes LogType;

        public GenericRepositoryId(DataProviderModel dpCfg, string host, string log, LogTypes logType)
        {
            this.DataProviderModel = dpCfg;
            this.Host = host;
            this.Log = log;
            this.LogType = logType;
        }

        /// <summary>
        /// Reads in the order SerializeOut writes: a UInt32 provider Id resolved with GetItem, then
        /// Host, then Log. LogType is not part of the stream.
        /// </summary>
        public GenericRepositoryId(BinaryReader br)
        {
            this.DataProviderModel = DataProvidersObject.Instance.dat.GetItem(br.ReadUInt32());
            this.Host = br.ReadString();
            this.Log = br.ReadString();
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(this.DataProviderModel.Id);
            bw.Write(this.Host);
            bw.Write(this.Log);
        }

        /// <summary>
        /// A null or primary provider yields the bare host. Another provider yields Name\Host, so
        /// provider Archive with host srv1 gives Archive\srv1.
        /// </summary>
        public string FullHost
        {
            get
            {
                if (this.DataProviderModel == null || this.DataProviderModel.Id == DataProvidersObject.Instance.dat.PrimaryModel.Id)
                {
                    return this.Host;
                }
                else
                {
                    return this.DataProviderModel.Name + @"\" + this.Host;
                }
            }
        }

        /// <summary>
        /// Same rule as FullHost applied to Log, for example Archive\Security for a non-primary
        /// provider.
        /// </summary>
        public string FullName
        {
            get
            {
                if (this.DataProviderModel == null || this.DataProviderModel.Id == DataProvidersObject.Instance.dat.PrimaryModel.Id)
                {
                    return this.Log;
                }
                else
                {
                    return this.DataProviderModel.Name + @"\" + this.Log;
                }
            }
        }

        /// <summary>
        /// Returns null for a null or primary provider, and also when any exception is raised
        /// during the check.
        /// </summary>
        public string DataProviderName
        {
            get
            {
                try
                {
                    if (this.DataProviderModel == null || this.DataProviderModel.Id == DataProvidersObject.Instance.dat.PrimaryModel.Id)
                    {
                        return null;
                    }
                    else
                    {
                        return this.DataProviderModel.Name;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            GenericRepositoryId d = obj as GenericRepositoryId;
            if (d == null)
            {
                return false;
            }
            // Providers are compared by Id only. Two null providers count as equal here, while a
            // null against a non-null provider does not.
            if (this.DataProviderModel != null && d.DataProviderModel != null)
            {
                if (this.DataProviderModel.Id != d.DataProviderModel.Id)
                {
                    return false;
                }
            }
            else if (this.DataProviderModel == null && d.DataProviderModel != null)
            {
                return false;
            }
            else if (this.DataProviderModel != null && d.DataProviderModel == null)
            {
                return false;
            }

            // String == is an ordinal, case-sensitive comparison, so srv1 and SRV1 differ. LogType
            // is not compared.
            if (this.Host != d.Host)
            {
                return false;
            }
            if (this.Log != d.Log)
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Based on provider Id, Host and Log, the same values Equals compares.
            unchecked
            {
                int hash = this.DataProviderModel == null ? 0 : this.DataProviderModel.Id.GetHashCode();
                // Inside unchecked, hash * 31 wraps on overflow instead of throwing in a checked
                // build.
                hash = hash * 31 + (this.Host == null ? 0 : this.Host.GetHashCode());
                hash = hash * 31 + (this.Log == null ? 0 : this.Log.GetHashCode());
                return hash;
            }
        }

        public override string ToString()
        {
            // The null-conditional makes a null provider print as an empty first part, for example
            // /srv1/Security.
            return ((this.DataProviderModel)?.Name) + "/" + Host + "/" + Log;
        }
    }
}
