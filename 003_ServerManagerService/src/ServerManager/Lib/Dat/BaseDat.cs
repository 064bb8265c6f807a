/*
 * Gives every dat file a lock object and two ways to load: from a file path, which is resolved and
 * read during construction, or from a BinaryReader that is already positioned.
 */
using System;
using System.IO;
using System.Data.Odbc;

namespace ServerManager.Lib.Dat
{
	public abstract class BaseDat: BaseHeaderDat
    {
        protected object synchObject = new object();

		#region Constructors

		protected BaseDat(string fileName, string path = null)
		{
            if (string.IsNullOrEmpty(path))
            {
                string appFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // With no path, the file sits in a fixed subfolder of the machine-wide application
                // data folder; otherwise path "C:\Data" and "actions.dat" give
                // "C:\Data\actions.dat".
                this.fileName = appFolder + @"\EvriVio\Server Manager\" + fileName;
            }
            else
                this.fileName = path + "\\" + fileName;

            Open(this.fileName);
		}

        protected BaseDat(BinaryReader br)
        {
            Initialize(br);
        }

        protected void Initialize(BinaryReader br)
        {
            ReadHeader(br);
            SerializeIn(br);
        }

        #endregion

	}
}
