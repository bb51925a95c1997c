/*
 * Declares a string-keyed byte store with write times, initialization and purging.
 */
using System;

namespace Parrot.Cache
{
	public interface ICacheStorage
	{
		void Initialize();
		void StoreFile(string cacheKey, byte[] content);
		byte[] GetFile(string cacheKey);
		DateTime? GetLastWriteTimeUtc(string cacheKey);
		void Purge();
	}
}
