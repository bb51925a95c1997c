/*
 * Tests ImageBuilder on a generated two-colour PNG in a fresh temp folder per test instance, with
 * CacheStorageFactory.Instance pointed at a cache folder inside it. The tests check sizes and
 * pixels after resize and crop, and that the saved file's format follows the extension. They also
 * check that a repeated Get comes from the cache while WithoutCache stores nothing, that different
 * source paths keep apart, and that Purge in both storages removes only expired entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Parrot.Cache;
using Parrot.Core;
using Xunit;

namespace Parrot.Tests
{
	public class ImageBuilderTests
	{
		/// <summary>
		/// A GUID in the name gives each instance its own folder, so source files and cache entries
		/// of other tests or runs don't collide.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "parrot-" + Guid.NewGuid());
		private readonly Uri _source;

		// A 40x20 image, its left half red and its right half blue.
		public ImageBuilderTests()
		{
			Directory.CreateDirectory(_folder);
			var path = Path.Combine(_folder, "source.png");
			using (var bitmap = new Bitmap(40, 20))
			{
				using (var graphics = Graphics.FromImage(bitmap))
				{
					graphics.FillRectangle(Brushes.Red, 0, 0, 20, 20);
					graphics.FillRectangle(Brushes.Blue, 20, 0, 20, 20);
				}
				bitmap.Save(path, ImageFormat.Png);
			}
			_source = new Uri(path);
			CacheStorageFactory.Instance.CacheFolderPath = Path.Combine(_folder, "cache");
		}

		static Bitmap Read(Parrot.Core.Image image)
		{
			return new Bitmap(new MemoryStream(image.ImageData));
		}

		[Fact]
		public void ResizeCropAndBothKeepTheRightPixels()
		{
			Assert.Equal(new Size(40, 20), Read(new ImageBuilder(_source).Get()).Size);
			// Width 10 with height 0 scales by 10/40, so height 20 becomes 5.
			var resized = Read(new ImageBuilder(_source).Resize(10, 0).Get());
			Assert.Equal(new Size(10, 5), resized.Size);
			// A 10x10 box also gives 10x5: the ratio is kept and the image fits inside the box.
			Assert.Equal(new Size(10, 5), Read(new ImageBuilder(_source).Resize(10, 10).Get()).Size);

			// The asserted sizes fit the fourth argument as width and the third as height, with 0
			// or oversize values keeping the image's own side: 30 high and 100 wide give 40x20.
			Assert.Equal(new Size(20, 20), Read(new ImageBuilder(_source).Crop(0, 0, 0, 20).Get()).Size);
			Assert.Equal(new Size(40, 20), Read(new ImageBuilder(_source).Crop(0, 0, 30, 100).Get()).Size);

			var cropped = Read(new ImageBuilder(_source).Crop(0, 0, 0, 20).Resize(10, 0).Get());
			Assert.Equal(new Size(10, 10), cropped.Size);
			// The crop keeps the red left half, so after scaling 20x20 to 10x10 a pixel near the
			// right edge is still red, not blue.
			Assert.Equal(Color.Red.ToArgb(), cropped.GetPixel(8, 5).ToArgb());
		}

		[Fact]
		public void SaveToWritesTheFormatOfTheExtension()
		{
			var jpeg = Path.Combine(_folder, "out.jpg");
			var png = Path.Combine(_folder, "out.png");
			new ImageBuilder(_source).Resize(10, 0).SaveTo(jpeg);
			new ImageBuilder(_source).Crop(0, 0, 0, 20).SaveTo(png);

			using (var image = System.Drawing.Image.FromFile(jpeg))
			{
				Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
				Assert.Equal(new Size(10, 5), image.Size);
			}
			using (var image = System.Drawing.Image.FromFile(png))
			{
				Assert.Equal(ImageFormat.Png, image.RawFormat);
				Assert.Equal(new Size(20, 20), image.Size);
			}
		}

		[Fact]
		public void SecondGetComesFromTheCacheAndWithoutCacheStoresNothing()
		{
			var events = new List<string>();
			CacheStorageFactory.CacheStorageEventHandler stored = (s, e) => events.Add("stored " + e.FilePath);
			CacheStorageFactory.CacheStorageEventHandler got = (s, e) => events.Add("got " + e.FilePath);
			CacheStorageFactory.Instance.StoredFile += stored;
			CacheStorageFactory.Instance.GotFile += got;
			// Handlers are removed in finally so they don't stay on the factory instance the other
			// tests also use.
			try
			{
				// WithoutCache neither reads nor writes the cache, so no event fires.
				new ImageBuilder(_source).Resize(7, 0).WithoutCache.Get();
				Assert.Empty(events);

				var first = new ImageBuilder(_source).Resize(8, 0).Get();
				var second = new ImageBuilder(_source).Resize(8, 0).Get();
				Assert.Equal(first.ImageData, second.ImageData);
				// The third Get adds the third event, and its cache write time equals the
				// second's, so reading leaves the entry's write time as it was.
				Assert.Equal(second.LastCacheWriteTime, new ImageBuilder(_source).Resize(8, 0).Get().LastCacheWriteTime);
				Assert.Equal(3, events.Count);
				Assert.StartsWith("stored " + CacheStorageFactory.Instance.CacheFolderPath, events[0]);
				// Substring(6) cuts "stored" and keeps the leading space, so this checks that the
				// second Get read the same file the first stored.
				Assert.Equal("got" + events[0].Substring(6), events[1]);
			}
			finally
			{
				CacheStorageFactory.Instance.StoredFile -= stored;
				CacheStorageFactory.Instance.GotFile -= got;
			}
		}

		[Fact]
		public void CachedGetsOfOtherPathsKeepApart()
		{
			// Two names differ only in one non-ASCII letter and the third file sits in a folder
			// with a dot and has no extension of its own.
			var paths = new[] { "a-\u00e6.png", "a-\u00f8.png", "pics.v2/source" }.Select(name => Path.Combine(_folder, name)).ToArray();
			Directory.CreateDirectory(Path.Combine(_folder, "pics.v2"));
			File.Copy(_source.LocalPath, paths[0]);
			// This file holds a 20x20 crop, so its 10x10 result differs from the 10x5 of the first
			// file and a shared cache entry would show as a wrong size.
			File.WriteAllBytes(paths[1], new ImageBuilder(_source).Crop(0, 0, 0, 20).Get().ImageData);
			File.Copy(_source.LocalPath, paths[2]);
			Assert.Equal(new Size(10, 5), Read(new ImageBuilder(new Uri(paths[0])).Resize(10, 0).Get()).Size);
			Assert.Equal(new Size(10, 10), Read(new ImageBuilder(new Uri(paths[1])).Resize(10, 0).Get()).Size);
			Assert.Equal(new Size(10, 5), Read(new ImageBuilder(new Uri(paths[2])).Resize(10, 0).Get()).Size);
		}

		[Fact]
		public void PurgeDeletesOnlyExpiredEntriesOfBothStorages()
		{
			var key = _source + "purge|png";
			// Both storages run the same steps with the same key, each initialized before its
			// first store.
			foreach (ICacheStorage storage in new ICacheStorage[] { new FileCacheStorage(), new IsolatedCacheStorage() })
			{
				CacheStorageFactory.Instance.ExpirationTimeout = 1440;
				storage.Initialize();
				storage.StoreFile(key, new byte[] { 1, 2, 3 });
				storage.Purge();
				Assert.NotNull(storage.GetFile(key));

				// A negative timeout makes even the entry just stored count as expired, so this
				// Purge must remove it.
				CacheStorageFactory.Instance.ExpirationTimeout = -1;
				storage.Purge();
				// Setting the timeout back before GetFile means a null there comes from Purge
				// having deleted the entry, not from any expiry check on read.
				CacheStorageFactory.Instance.ExpirationTimeout = 1440;
				Assert.Null(storage.GetFile(key));
			}
		}
	}
}
