/*
 * Pairs one item model with the list of file names matched for it. AddFile allows duplicates, and
 * RemoveFile removes only the first matching entry.
 */
using ServerManagerLibrary;
using System.Collections.Generic;

namespace ServerManagerService
{
	public class TextLogItemModelImpls<T> where T : NameItemModel
	{
		public List<string> FileNames { get; private set; } = new List<string>();
		public T ItemModel { get; private set; }
		public TextLogItemModelImpls(T itemModel)
		{
			ItemModel = itemModel;
		}
		public void AddFile(string fileName)
		{
			FileNames.Add(fileName);
		}
		public void RemoveFile(string fileName)
		{
			FileNames.Remove(fileName);
		}
		public bool ContainsFile(string fileName)
		{
			return FileNames.Contains(fileName);
		}
	}
}
