/*
 * Identifies an event log by data provider, host and log name, and round-trips that identity
 * through a binary stream. The provider is stored by Id and looked up again from the global
 * provider list on read. The display properties omit the provider name for the primary provider.
 * Equals and GetHashCode compare provider Id, host and log, so instances can serve as dictionary
 * keys.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.IO;

namespace ServerManagerService
{
    public class RepositoryEventLogId
    {
        public DataProviderModel DataProviderModel;
        public string Host;
        public string Log;

        public RepositoryEventLogId(DataProviderModel dpCfg, string host, string log)
        {
            this.DataProviderModel = dpCfg;
            this.Host = host;
            this.Log = log;
        }

        /// <summary>
        /// Reads the layout written by SerializeOut: a presence flag, then a UInt32 provider Id
        /// only when the flag is true, then Host and Log.
        /// </summary>
        public RepositoryEventLogId(BinaryReader br)
        {
            if (br.ReadBoolean() == true)
            {
                this.DataProviderModel = DataProvidersObject.Instance.dat.GetItem(br.ReadUInt32());
            }

            this.Host = br.ReadString();
            this.Log = br.ReadString();
        }

        /// <summary>
        /// BinaryWriter.Write(string) rejects null, so Host and Log must be set before serializing.
        /// </summary>
        public void SerializeOut(BinaryWriter bw)
        {
            if (this.DataProviderModel != null)
            {
                bw.Write(true);
                bw.Write(this.DataProviderModel.Id);
            }
            else
            {
                bw.Write(false);
            }

            bw.Write(this.Host);
            bw.Write(this.Log);
        }

        public string FullHost
        {
            get
            {
                // A missing provider and the primary provider both yield the bare host; for
                // example, provider Archive and host SRV1 give Archive\SRV1.
                if (this.DataProviderModel == null || this.DataProviderModel.Id == DataProvidersObject.Instance.dat.PrimaryModel.Id)
                {
                    return this.Host;
                }
                else
                {
                    return this.DataProviderModel.Name + "\\" + this.Host;
                }
            }
        }

        public string FullName
        {
            get
            {
                // Follows the same rule as FullHost with the log appended, so a primary-provider
                // id gives host\log and any other gives provider\host\log.
                if (this.DataProviderModel == null || this.DataProviderModel.Id == DataProvidersObject.Instance.dat.PrimaryModel.Id)
                {
                    return this.Host + "\\" + this.Log;
                }
                else
                {
                    return this.DataProviderModel.Name + "\\" + this.Host + "\\" + this.Log;
                }
            }
        }

        public string DataProviderName
        {
            get
            {
                // Any exception while checking the provider, for example when PrimaryModel is
                // null, yields null.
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
            {
                return true;
            }

            RepositoryEventLogId id = obj as RepositoryEventLogId;
            if (id == null)
            {
                return false;
            }

            // Providers are compared by Id, not by reference. Two null providers match and one
            // null does not, so a null provider and the primary provider are unequal even though
            // their FullName is the same.
            if (this.DataProviderModel != null && id.DataProviderModel != null)
            {
                if (this.DataProviderModel.Id != id.DataProviderModel.Id)
                {
                    return false;
                }
            }
            else if (this.DataProviderModel == null && id.DataProviderModel != null)
            {
                return false;
            }
            else if (this.DataProviderModel != null && id.DataProviderModel == null)
            {
                return false;
            }

            // Host and Log use string ==, which is an ordinal, case-sensitive comparison.
            if (this.Host != id.Host)
            {
                return false;
            }

            if (this.Log != id.Log)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Combines the same three fields that Equals compares, so equal ids hash equally;
            // unchecked lets the multiply by 31 wrap instead of throwing in a checked context.
            unchecked
            {
                int hash = this.DataProviderModel != null ? this.DataProviderModel.Id.GetHashCode() : 0;
                hash = (hash * 31) + (this.Host != null ? this.Host.GetHashCode() : 0);
                hash = (hash * 31) + (this.Log != null ? this.Log.GetHashCode() : 0);
                return hash;
            }
        }
    }
}
