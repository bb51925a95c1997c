/*
 * Process-wide settings: Quality becomes the encoder quality in Image.Save, and setting a folder
 * switches the cache to files on disk.
 */
using Parrot.Cache;

namespace Parrot.Core
{
	public class Configurator
	{
		private static readonly Configurator _instance = new Configurator();

		public int Quality { get; set; }

		private Configurator()
		{
			Quality = 99;
		}

		public static Configurator Instance
		{
			get { return _instance; }
		}

		public void SetCacheStorageFolder(string path)
		{
			CacheStorageFactory.Instance.CacheFolderPath = path;
		}
	}
}
