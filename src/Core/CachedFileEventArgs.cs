/*
 * Carries the path of a cache entry that was just read or written.
 */
using System;

namespace Parrot.Core
{
	public class CachedFileEventArgs : EventArgs
	{
		public string FilePath { get; set; }
	}
}
