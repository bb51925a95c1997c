/*
 * Backend used when no cache folder is configured, keeping entries in machine-wide isolated
 * storage scoped to the assembly. Each entry is named by the key's MD5 plus the text after '|'.
 * Entries are grouped in directories named by the hash's first two characters, the same layout as
 * the folder backend. Cache hits raise the factory's GotFile event, which can schedule Purge on
 * the factory's worker thread; stores raise no event.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Parrot.Core;

namespace Parrot.Cache
{
	public class IsolatedCacheStorage : ICacheStorage
	{
		public void Initialize()
		{
			// Throwing here makes GetStorage fail instead of returning a backend that cannot read
			// or write.
			if (!IsolatedStorageFile.IsEnabled)
				throw new Exception("IsolatedStorage can't be used since it's not enabled on this system.");
		}

		private string GetFilename(string cacheKey)
		{
			string extension = null;
			if (cacheKey.Contains('|'))
			{
				extension = cacheKey.Substring(cacheKey.IndexOf('|') + 1);
			}

			var hashName = CacheStorageFactory.Instance.GetMD5(cacheKey);
			
			// The dot is always appended, so a key without '|' yields a name ending in '.'.
			return hashName + "." + extension;
		}

		public void StoreFile(string cacheKey, byte[] content)
		{
			var filename = GetFilename(cacheKey);
			// Example: a name "<hash>.png" whose hash starts with "3f" is stored at
			// "3f/<hash>.png".
			var dirname = filename.Substring(0, 2);
			var path = dirname + "/" + filename;

			var store = GetStore();
			if (!store.DirectoryExists(dirname))
				store.CreateDirectory(dirname);

			using (var writeStream = new IsolatedStorageFileStream(path, FileMode.OpenOrCreate, store))
			{
				writeStream.Write(content, 0, content.Length);
			}
		}

		public byte[] GetFile(string cacheKey)
		{
			var filename = GetFilename(cacheKey);
			var dirname = filename.Substring(0, 2);
			var path = dirname + "/" + filename;

			var store = GetStore();
			if (store.FileExists(path))
			{
				using (var readStream = new IsolatedStorageFileStream(path, FileMode.Open, store))
				{
					var buffer = new byte[16*1024];
					using (var memoryStream = new MemoryStream())
					{
						int read;
						while ((read = readStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							memoryStream.Write(buffer, 0, read);
						}
						CacheStorageFactory.Instance.OnGotFile(new CachedFileEventArgs{ FilePath = path});
						return memoryStream.ToArray();
					}
				}
			}

			return null;
		}

		public DateTime? GetLastWriteTimeUtc(string cacheKey)
		{
			var filename = GetFilename(cacheKey);
			var dirname = filename.Substring(0, 2);
			var path = dirname + "/" + filename;
			
			var store = GetStore();
			if (store.FileExists(path))
			{
				// GetLastWriteTime returns an offset; converting it to UTC gives the same kind of
				// value as the folder backend, which If-Modified-Since checks compare against.
				return store.GetLastWriteTime(path).UtcDateTime;
			}

			return null;
		}

		/// <summary>
		/// Only one directory level is scanned, matching the layout StoreFile uses; directories
		/// stay in place even when emptied.
		/// </summary>
		public void Purge()
		{
			var store = GetStore();
			foreach (var directory in store.GetDirectoryNames())
			{
				foreach (var file in store.GetFileNames(directory + "/*"))
				{
					var lastWrite = store.GetLastWriteTime(directory + "/" + file).UtcDateTime;
					var diff = DateTime.UtcNow - lastWrite;
					if (diff.TotalMinutes > CacheStorageFactory.Instance.ExpirationTimeout)
					{
						store.DeleteFile(directory + "/" + file);
					}
				}
			}
		}

		private IsolatedStorageFile GetStore()
		{
			// Machine scope gives one store per assembly, shared across users on the machine.
			const IsolatedStorageScope scope = IsolatedStorageScope.Assembly | IsolatedStorageScope.Machine;
			return IsolatedStorageFile.GetStore(scope, null, null);
		}
	}
}
