/*
 * Holds one shared cache configuration and hands out a storage backend on each call. It picks a
 * folder on disk when CacheFolderPath is set, and isolated storage otherwise. Every cache hit
 * raises GotFile, and the handler attached in the constructor may queue a purge of expired
 * entries. A background thread drains that queue, so purging does not run on the thread that read
 * the file. Storage classes reach the factory through Instance to get the folder path, the expiry
 * and the MD5 file names.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Parrot.Core;

namespace Parrot.Cache
{
	public class CacheStorageFactory : IDisposable
	{
		public event CacheStorageEventHandler GotFile;
		public event CacheStorageEventHandler StoredFile;

		/// <summary>
		/// Work for the background thread; the only actions queued here are purges.
		/// </summary>
		private readonly BlockingCollection<Action> _workQueue = new BlockingCollection<Action>();
		/// <summary>
		/// Local time at which the last queued action finished, whether it succeeded or threw; null
		/// until the first one finishes.
		/// </summary>
		private DateTime? _lastRun;
		private readonly Thread _thread;

		public string CacheFolderPath { get; set; }
		/// <summary>
		/// Minutes an entry may age before Purge deletes it; the default of 1440 is one day.
		/// </summary>
		public int ExpirationTimeout { get; set; }

		private static readonly CacheStorageFactory _instance = new CacheStorageFactory();

		private CacheStorageFactory()
		{
			ExpirationTimeout = 1440;
			GotFile += HandleGotFile;

			_thread = new Thread(() =>
			{
				foreach (var action in _workQueue.GetConsumingEnumerable())
				{
					try
					{
						action.Invoke();
					}
					catch (Exception)
					{
						// a locked or vanished file: the next purge tries again
					}
					_lastRun = DateTime.Now;
				}
			}) {IsBackground = true};

			_thread.Start();
		}

		void HandleGotFile(object sender, CachedFileEventArgs e)
		{
			// A purge already waiting makes another one redundant. With none run yet, the first
			// hit queues one at once; after that, at most one is queued per 60 minutes.
			if (_workQueue.Any()) return;
			if (_lastRun.HasValue)
			{
				var span = DateTime.Now - _lastRun.Value;
				if (span.TotalMinutes < 60) return;	
			}
			_workQueue.Add(() => GetStorage().Purge());
		}
	
		public static CacheStorageFactory Instance
		{
			get { return _instance; }
		}

		public void OnGotFile(CachedFileEventArgs eventArgs)
		{
			if (GotFile != null)
				GotFile(this, eventArgs);
		}

		public void OnStoredFile(CachedFileEventArgs eventArgs)
		{
			if (StoredFile != null)
				StoredFile(this, eventArgs);
		}
		
		/// <summary>
		/// Builds and initializes a new backend on every call, so a change to CacheFolderPath takes
		/// effect on the next call.
		/// </summary>
		public ICacheStorage GetStorage()
		{
			ICacheStorage cacheStorage;
			if (!String.IsNullOrEmpty(CacheFolderPath))
			{
				cacheStorage = new FileCacheStorage();
			}
			else
			{
				cacheStorage = new IsolatedCacheStorage();
			}
			cacheStorage.Initialize();

			return cacheStorage;
		}

		/// <summary>
		/// Returns the 16-byte hash as 32 lowercase hex characters; the storages use this as the
		/// file name and its first two characters as the subfolder.
		/// </summary>
		public string GetMD5(string cacheKey)
		{
			var md5 = MD5.Create();
			var bytes = Encoding.UTF8.GetBytes(cacheKey);
			var hash = md5.ComputeHash(bytes);

			var stringBuilder = new StringBuilder();
			foreach (var val in hash)
			{
				stringBuilder.Append(val.ToString("x2")); // hex format
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Stops accepting work, waits for the thread to finish queued purges, then releases the
		/// queue; reachable only through an IDisposable cast.
		/// </summary>
		void IDisposable.Dispose()
		{
			_workQueue.CompleteAdding();
			_thread.Join();
			_workQueue.Dispose();
		}

		public delegate void CacheStorageEventHandler(object sender, CachedFileEventArgs e);
	}
}
