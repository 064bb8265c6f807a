/*
 * Holds the host, full path and container name of a text log, filled from a data row's host,
 * fullPath and tableName columns or read back from a stream that SerializeOut wrote.
 */
using ServerManagerLibrary;

namespace ServerManagerLibrary.LogRepository
{
	public class RepositoryTextLogContainer
	{
		public string Host;
		public string FullPath;
		public string Container;

		public RepositoryTextLogContainer() { }

		public RepositoryTextLogContainer(System.Data.DataRow dr)
		{
			this.Host = (string)dr["host"];
			this.FullPath = (string)dr["fullPath"];
			this.Container = (string)dr["tableName"];
		}

		/// <summary>
		/// Reads the three strings in the same order SerializeOut writes them, so changing either
		/// order breaks the round trip.
		/// </summary>
		public RepositoryTextLogContainer(System.IO.BinaryReader br)
		{
			this.Host = br.ReadString();
			this.FullPath = br.ReadString();
			this.Container = br.ReadString();
		}

		public void SerializeOut(System.IO.BinaryWriter bw)
		{
			bw.Write(this.Host);
			bw.Write(this.FullPath);
			bw.Write(this.Container);
		}
	}
}
