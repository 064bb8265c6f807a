/*
 * Identifies a Graph audit log by data provider, host and log name. It has value equality over
 * those three fields and a binary round trip through SerializeOut and the BinaryReader
 * constructor. When there is no provider, or the provider is the primary one, names stay
 * unprefixed; any other provider prefixes host and log with its name.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.IO;

namespace ServerManagerService
{
	public class RepositoryGraphAuditLogId
	{
		public ServerManagerLibrary.DataProviderModel DataProviderModel;

		public string Host;

		public string Log;

		/// <summary>
		/// Returns null for the primary provider or no provider, and also whenever reading the
		/// provider settings throws.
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
					return this.DataProviderModel.Name;
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		public string FullHost
		{
			get
			{
				if (this.DataProviderModel == null || this.DataProviderModel.Id == DataProvidersObject.Instance.dat.PrimaryModel.Id)
				{
					return this.Host;
				}
				// For a provider named B and host h, the result is B\h.
				return string.Concat(this.DataProviderModel.Name, "\\", this.Host);
			}
		}

		public string FullName
		{
			get
			{
				if (this.DataProviderModel == null || this.DataProviderModel.Id == DataProvidersObject.Instance.dat.PrimaryModel.Id)
				{
					return this.Log;
				}
				return string.Concat(this.DataProviderModel.Name, "\\", this.Log);
			}
		}

		public GraphAuditLogTypes Type
		{
			get
			{
				// Matching is exact and case-sensitive; any other name, including null, maps to
				// None.
				if (this.Log == "Audit")
				{
					return GraphAuditLogTypes.Audit;
				}
				if (this.Log == "Identity Risk Events")
				{
					return GraphAuditLogTypes.Identity_Risk_Events;
				}
				if (this.Log == "SignIns")
				{
					return GraphAuditLogTypes.SignIns;
				}
				return GraphAuditLogTypes.None;
			}
		}

		public RepositoryGraphAuditLogId(ServerManagerLibrary.DataProviderModel dpCfg, string host, string log)
		{
			this.DataProviderModel = dpCfg;
			this.Host = host;
			this.Log = log;
		}

		public RepositoryGraphAuditLogId(BinaryReader br)
		{
			// Reads the fields in the order SerializeOut writes them, then looks up the id in the
			// provider list to recover the model.
			this.DataProviderModel = DataProvidersObject.Instance.dat.GetItem(br.ReadUInt32());
			this.Host = br.ReadString();
			this.Log = br.ReadString();
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
			{
				return true;
			}
			RepositoryGraphAuditLogId repositoryGraphAuditLogId = obj as RepositoryGraphAuditLogId;
			if (repositoryGraphAuditLogId == null)
			{
				return false;
			}
			// Providers compare by Id. Two missing providers count as equal, while one missing
			// against one present does not.
			if (this.DataProviderModel != null && repositoryGraphAuditLogId.DataProviderModel != null)
			{
				if (this.DataProviderModel.Id != repositoryGraphAuditLogId.DataProviderModel.Id)
				{
					return false;
				}
			}
			else
			{
				if (this.DataProviderModel == null && repositoryGraphAuditLogId.DataProviderModel != null)
				{
					return false;
				}
				if (this.DataProviderModel != null && repositoryGraphAuditLogId.DataProviderModel == null)
				{
					return false;
				}
			}
			// Host and Log use string equality, which is ordinal and case-sensitive.
			if (this.Host != repositoryGraphAuditLogId.Host)
			{
				return false;
			}
			if (this.Log != repositoryGraphAuditLogId.Log)
			{
				return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Combines the same fields that Equals compares, so ids that compare equal hash alike.
			unchecked
			{
				// With all three fields null, the result is 17 * 31 * 31 * 31 = 506447.
				int hash = 17;
				hash = hash * 31 + (this.DataProviderModel != null ? this.DataProviderModel.Id.GetHashCode() : 0);
				hash = hash * 31 + (this.Host != null ? this.Host.GetHashCode() : 0);
				hash = hash * 31 + (this.Log != null ? this.Log.GetHashCode() : 0);
				return hash;
			}
		}

		public void SerializeOut(BinaryWriter bw)
		{
			// DataProviderModel must be set here; the Id written first is read back with
			// ReadUInt32.
			bw.Write(this.DataProviderModel.Id);
			bw.Write(this.Host);
			bw.Write(this.Log);
		}
	}
}
