/*
 * Fluent builder that loads an image from a URL or a CMS media item, applies queued resize and
 * crop steps in the order they were added, and returns the result as bytes or saves it to a file.
 * Resize and Crop only record transformations, and nothing is loaded until Get or SaveTo runs. Get
 * goes through the shared cache. Its key combines the source path, every transformation's key and
 * the file extension, so each distinct chain of steps gets its own entry. SaveTo bypasses the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using EPiServer.Core;
using Parrot.Cache;

namespace Parrot.Core
{
	public class ImageBuilder
	{
		private readonly MediaData _mediaData;
		private readonly string _imagePath;
		private bool _withoutCache;
		private Image _image;
		private Uri _uri;

		/// <summary>
		/// Example: path "/img/a.jpg" with Resize(200, 0) gives
		/// "/img/a.jpgresize200x0_True_False|jpg", and the text after '|' becomes the cached file's
		/// extension. A file name with no dot adds no '|' part.
		/// </summary>
		private string CacheKey
		{
			get
			{
				var cacheKey = new StringBuilder(_imagePath);
				foreach (var transformation in _transformations)
				{
					cacheKey.AppendFormat(transformation.GetCacheKey());
				}

				var ext = "";
				// Query string and fragment are dropped first, so "a.jpg?v=2" still yields "jpg".
				var fileName = Path.GetFileName(_imagePath.Split('?', '#')[0]);
				if (fileName.Contains('.'))
				{
					ext = fileName.Substring(fileName.LastIndexOf('.')+1);
					cacheKey.AppendFormat("|" + ext);
				}

				return cacheKey.ToString();
			}
		}

		/// <summary>
		/// Applied in insertion order, so Resize then Crop differs from Crop then Resize and gets a
		/// different cache key.
		/// </summary>
		private readonly List<ImageTransformation> _transformations = new List<ImageTransformation>();

		public ImageBuilder(Uri uri)
		{
			_imagePath = uri.OriginalString;
			_uri = uri;
		}

		public ImageBuilder(MediaData mediaData, string virtualPath)
		{
			_mediaData = mediaData;
			_imagePath = virtualPath;
		}

		private Image OpenFromSource(Uri uri)
		{
			var request = WebRequest.Create(uri);
			using (var response = request.GetResponse())
			{
				// The Image constructor copies the pixels into a bitmap before the response is
				// disposed.
				return new Image(response.GetResponseStream());
			}
		}

		private Image OpenFromSource(MediaData mediaData)
		{
			using (var stream = mediaData.BinaryData.OpenRead())
			{
				var image = System.Drawing.Image.FromStream(stream);
				return new Image(image);
			}
		}

		/// <summary>
		/// A getter with a side effect: reading it turns off both cache reads and cache writes for
		/// this builder's later Get calls.
		/// </summary>
		public ImageBuilder WithoutCache
		{
			get
			{
				_withoutCache = true;
				return this;
			}
		}

		public Image Get(string requestedFormat = null)
		{
			DateTime lastModified;
			var bytes = GetBytes(requestedFormat, out lastModified);
			return new Image(bytes) { LastCacheWriteTime = lastModified };
		}

		private byte[] GetBytes(string requestedFormat, out DateTime lastModified)
		{
			var cacheStorage = CacheStorageFactory.Instance.GetStorage();
			var time = cacheStorage.GetLastWriteTimeUtc(CacheKey);
			// With no cache entry, the current local time is used.
			lastModified = time.HasValue ? time.Value : DateTime.Now;
			// A hit returns the stored bytes without loading the source or applying any
			// transformation.
			if (!_withoutCache)
			{
				var file = cacheStorage.GetFile(CacheKey);
				if (file != null)
				{
					return file;
				}
			}

			if(_uri != null)
			{
				_image = OpenFromSource(_uri);
			} else
			{
				_image = OpenFromSource(_mediaData);
			}
			

			if (_transformations.Any())
			{
				ApplyTransformations();
			}
			// The bytes are stored under the same key a later lookup computes, as long as no step
			// is added in between.
			var bytes = _image.GetBytes(requestedFormat);
			if (!_withoutCache)
			{
				cacheStorage.StoreFile(CacheKey, bytes);
			}

			return bytes;
		}

		public ImageBuilder SaveTo(string filePath, string imageFormat = null, bool forceCorrectExtension = true)
		{
			_image = _uri != null ? OpenFromSource(_uri) : OpenFromSource(_mediaData);
			if (_transformations.Any())
			{
				ApplyTransformations();
			}
			_image.Save(filePath, imageFormat, forceCorrectExtension);
			return this;
		}

		/// <summary>
		/// Each step receives the previous step's result, and Image methods change and return the
		/// same instance.
		/// </summary>
		private void ApplyTransformations()
		{
			foreach (var transformation in _transformations)
			{
				_image = transformation.ApplyTransformation(_image);
			}
		}

		public ImageBuilder Resize(int width, int height, bool preserveAspectRatio = true, bool preventEnlarge = false)
		{
			// Arguments are passed as (height, width) to match the constructor's order.
			_transformations.Add(new ResizeTransformation(height, width, preserveAspectRatio, preventEnlarge));
			return this;
		}

		public ImageBuilder Crop(int top = 0, int left = 0, int bottom = 0, int right = 0)
		{
			_transformations.Add(new CropTransformation(top, left, bottom, right));
			return this;
		}

		abstract class ImageTransformation
		{
			public abstract string GetCacheKey();
			public abstract Image ApplyTransformation(Image image);
		}

		class ResizeTransformation : ImageTransformation
		{
			public int Height { get; set; }

			public int Width { get; set; }

			public bool PreserveAspectRatio { get; set; }

			public bool PreventEnlarge { get; set; }

			public ResizeTransformation(int height, int width, bool preserveAspectRatio, bool preventEnlarge)
			{
				Height = height;
				Width = width;
				PreserveAspectRatio = preserveAspectRatio;
				PreventEnlarge = preventEnlarge;
			}

			public override string GetCacheKey()
			{
				return string.Format("resize{0}x{1}_{2}_{3}", Width, Height, PreserveAspectRatio, PreventEnlarge);
			}

			public override Image ApplyTransformation(Image image)
			{
				return image.Resize(Width, Height, PreserveAspectRatio, PreventEnlarge);
			}
		}

		class CropTransformation : ImageTransformation
		{
			public int Top { get; set; }

			public int Right { get; set; }

			public int Bottom { get; set; }

			public int Left { get; set; }

			public CropTransformation(int top, int left, int bottom, int right)
			{
				Top = top;
				Right = right;
				Bottom = bottom;
				Left = left;
			}

			public override string GetCacheKey()
			{
				return string.Format("crop{0}_{1}_{2}_{3}", Top, Right, Bottom, Left);
			}

			public override Image ApplyTransformation(Image image)
			{
				// Edges that together exceed the image leave it untouched. Example: ch=500 on a
				// 300-high image skips the crop entirely.
				if (Top + Bottom > image.Height || Left + Right > image.Width)
				{
					return image;
				}

				return image.Crop(Top, Left, Bottom, Right);
			}
			
		}
	}

}
