/*
 * Contract that returns an image string for a row index within a directory.
 */
using System.IO;

namespace ServerManagerService {
	public interface IImages {
		string GetImage(int rowIndex, DirectoryInfo di);
	}
}
