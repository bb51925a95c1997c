/*
 * Keeps cached image bytes as files under CacheFolderPath, one file per cache key. Files are
 * spread over subfolders named by the first two hex characters of the key's MD5. Reads raise the
 * factory's GotFile event, which can queue Purge on the factory's worker thread, and writes raise
 * StoredFile. Purge walks the folder tree and deletes files older than ExpirationTimeout.
 */
using System;
using System.IO;
using System.Linq;
using Parrot.Core;

namespace Parrot.Cache
{
	public class FileCacheStorage : ICacheStorage
	{
		public void Initialize()
		{
			if (!Directory.Exists(CacheStorageFactory.Instance.CacheFolderPath))
				Directory.CreateDirectory(CacheStorageFactory.Instance.CacheFolderPath);
		}

		public void StoreFile(string cacheKey, byte[] content)
		{
			var filename = GetFilename(cacheKey);
			using (var writeStream = new FileStream(filename, FileMode.OpenOrCreate))
			{
				writeStream.Write(content, 0, content.Length);
			}

			CacheStorageFactory.Instance.OnStoredFile(new CachedFileEventArgs{ FilePath = filename});
		}

		public byte[] GetFile(string cacheKey)
		{
			var filename = GetFilename(cacheKey);
			// A missing file returns null, which callers treat as a cache miss; the hit is
			// reported only after all bytes are read.
			if (File.Exists(filename))
			{
				using (var readStream = new FileStream(filename, FileMode.Open))
				{
					var buffer = new byte[16 * 1024];
					using (var memoryStream = new MemoryStream())
					{
						int read;
						while ((read = readStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							memoryStream.Write(buffer, 0, read);
						}

						var content = memoryStream.ToArray();
						CacheStorageFactory.Instance.OnGotFile(new CachedFileEventArgs{ FilePath = filename});

						return content;
					}
				}
			}
			return null;
		}

		public DateTime? GetLastWriteTimeUtc(string cacheKey)
		{
			var filename = GetFilename(cacheKey);
			if (File.Exists(filename))
			{
				return File.GetLastWriteTimeUtc(filename);
			}
			return null;
		}

		public void Purge()
		{
			PurgeFolder(CacheStorageFactory.Instance.CacheFolderPath);
		}

		/// <summary>
		/// Depth-first: child folders are purged, and emptied ones removed, before this folder's
		/// own files are checked.
		/// </summary>
		void PurgeFolder(string path)
		{
			foreach (var folder in Directory.GetDirectories(path))
			{
				PurgeFolder(folder);
			}

			foreach (var file in Directory.GetFiles(path))
			{
				var lastWrite = File.GetLastWriteTimeUtc(file);
				var diff = DateTime.UtcNow - lastWrite;
				if (diff.TotalMinutes > CacheStorageFactory.Instance.ExpirationTimeout)
				{
					File.Delete(file);
				}
			}

			// The cache root itself is never removed; only subfolders left with no files are.
			if (!Directory.GetFiles(path).Any() && path != CacheStorageFactory.Instance.CacheFolderPath)
				Directory.Delete(path);
		}

		/// <summary>
		/// Everything after the first '|' becomes the file extension, while the hash covers the
		/// whole key. Example: a key ending in "|jpg" whose hash starts with "3f" maps to
		/// &lt;CacheFolderPath&gt;/3f/&lt;hash&gt;.jpg, and the subfolder is created on demand.
		/// </summary>
		private static string GetFilename(string cacheKey)
		{
			string extension = null;
			if (cacheKey.Contains('|'))
			{
				extension = cacheKey.Substring(cacheKey.IndexOf('|') + 1);
			}

			var hashName = CacheStorageFactory.Instance.GetMD5(cacheKey);
			var subdir = hashName.Substring(0, 2);
			var path = Path.Combine(CacheStorageFactory.Instance.CacheFolderPath, subdir);
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			var filename = Path.Combine(path, hashName);
			if (extension != null)
			{
				filename = filename + "." + extension;
			}

			return filename;
		}
	}
}
