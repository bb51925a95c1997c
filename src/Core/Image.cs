/*
 * Wraps a System.Drawing bitmap that resize and crop steps replace in place, then encodes it to
 * bytes or to a file. The stream, image and path constructors decode the source into _image and
 * copy it into the working _bitmap. Resize and Crop swap _bitmap for a new one, dispose the old
 * one, update Width and Height, and return the same instance so calls chain. The byte-array
 * constructor only carries already encoded output back to callers. Encoders caches the installed
 * GDI+ encoders by lowercase MIME type.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Encoder = System.Drawing.Imaging.Encoder;

namespace Parrot.Core
{
	public class Image
	{
		/// <summary>
		/// The decoded source; Resize copies its resolution to each new bitmap.
		/// </summary>
		private readonly System.Drawing.Image _image;
		/// <summary>
		/// Working copy that every transformation replaces; GetBytes and Save encode whatever it
		/// holds at that point.
		/// </summary>
		private Bitmap _bitmap;

		/// <summary>
		/// Set only by the byte-array constructor; the other constructors leave it null.
		/// </summary>
		public byte[] ImageData { get; private set; }
		public DateTime LastCacheWriteTime { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }

		private static Dictionary<string, ImageCodecInfo> _encoders;

		public static Dictionary<string, ImageCodecInfo> Encoders
		{
			get
			{
				if (_encoders == null)
					_encoders = new Dictionary<string, ImageCodecInfo>();

				// Filled on first use, and filled again whenever it is found empty.
				if (_encoders.Count == 0)
					foreach (var codec in ImageCodecInfo.GetImageEncoders())
						_encoders.Add(codec.MimeType.ToLower(), codec);

				return _encoders;
			}
		}

		public Image(Stream imageStream)
		{
			_image = System.Drawing.Image.FromStream(imageStream);
			_bitmap = new Bitmap(_image);
			Width = _image.Width;
			Height = _image.Height;
		}

		public Image(System.Drawing.Image image)
		{
			_image = image;
			_bitmap = new Bitmap(_image);
			Width = _image.Width;
			Height = _image.Height;
		}

		public Image(string path)
		{
			_image = System.Drawing.Image.FromFile(path);
			_bitmap = new Bitmap(_image);
			Width = _image.Width;
			Height = _image.Height;
		}

		/// <summary>
		/// No bitmap is created, so Width and Height stay 0, and the methods that read _bitmap need
		/// one of the other constructors.
		/// </summary>
		public Image(byte[] imageData)
		{
			ImageData = imageData;
		}

		public byte[] GetBytes(string requestedFormat)
		{
			// The result is PNG bytes, and ImageBuilder caches and serves exactly these.
			var stream = new MemoryStream();
			_bitmap.Save(stream, ImageFormat.Png); // Can't save JPEG with alpha

			return stream.ToArray();
		}

		public void Save(string filePath, string imageFormat, bool forceCorrectExtension)
		{
			
			var encoderParams = new EncoderParameters(2);
			encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, Configurator.Instance.Quality);
			encoderParams.Param[1] = new EncoderParameter(Encoder.ColorDepth, 24L);

			// Identity matrix: each colour channel maps to itself, so the redraw keeps the colours
			// and only moves the pixels into a fresh bitmap.
			var matrix = new ColorMatrix(new[] {
				new[]{1.0f, 0.0f, 0.0f, 0.0f, 0.0f},
				new[]{0.0f, 1.0f, 0.0f, 0.0f, 0.0f},
				new[]{0.0f, 0.0f, 1.0f, 0.0f, 0.0f},
				new[]{0.0f, 0.0f, 0.0f, 1.0f, 0.0f},
				new[]{0.0f, 0.0f, 0.0f, 0.0f, 1.0f}});
			ApplyColorMatrix(ref _bitmap, matrix);
			
			string mimeType;
			// check extension for format
			switch(Path.GetExtension(filePath))
			{
				case ".jpg":
				case ".jpeg":
					mimeType = "image/jpeg";
				    break;
				case ".png":
					mimeType = "image/png";
					break;
				case ".gif":
				    mimeType = "image/gif";
				    break;
				default:
				    // fall back to PNG
				    mimeType = "image/png";
					break;
			}

			_bitmap.Save(filePath, GetEncoderInfo(mimeType), encoderParams);
		}
		
		/// <summary>
		/// Returns null when no installed encoder has that MIME type.
		/// </summary>
		public static ImageCodecInfo GetEncoderInfo(string mimeType)
		{
			var key = mimeType.ToLower();
			ImageCodecInfo outValue = null;
			if (Encoders.ContainsKey(key))
				outValue = Encoders[key];

			return outValue;
		}

		public Image Resize(int width, int height, bool preserveAspectRatio, bool preventEnlarge)
		{
			// Example: a 400x300 image has ratio 1.333. Asking for 200x200 gives tempPicHeight 150
			// and tempPicWidth 267; 150 fits, 267 does not, so height becomes 150 and the result
			// is 200x150. Asking for 200x0 takes the height == 0 branch and also gives 150.
			var ratio = Convert.ToDouble(Width) / Convert.ToDouble(Height);

			if ((height > 0) && (width > 0))
			{
				var tempPicHeight = Convert.ToInt32(width / ratio);
				var tempPicWidth = Convert.ToInt32(height * ratio);
				if (tempPicHeight > height)
					width = Convert.ToInt32(height * ratio);
				else if (tempPicWidth > width) height = Convert.ToInt32(width / ratio);
			}
			else if (height == 0)
			{
				height = Convert.ToInt32(width / ratio);
			}
			else if (width == 0)
			{
				width = Convert.ToInt32(height * ratio);

			}

			// A new bitmap is drawn at the final size; the old one is disposed below and replaced.
			var outBitmap = new Bitmap(width, height);
			outBitmap.SetResolution(_image.HorizontalResolution, _image.VerticalResolution);

			using (var graphics = Graphics.FromImage(outBitmap))
			{
				// Use the "high quality method" settings
				graphics.CompositingMode = CompositingMode.SourceOver;
				graphics.CompositingQuality = CompositingQuality.GammaCorrected;
				graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graphics.SmoothingMode = SmoothingMode.HighQuality;
				graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
				
				graphics.DrawImage(_bitmap, 0, 0, outBitmap.Width, outBitmap.Height);
			}

			_bitmap.Dispose();
			_bitmap = outBitmap;
			Width = width;
			Height = height;
			return this;

		}

		/// <summary>
		/// Takes the bitmap by ref, so the caller's field points at the redrawn copy once the
		/// original is disposed.
		/// </summary>
		static void ApplyColorMatrix(ref Bitmap myImage, ColorMatrix myMatrix)
		{
			var myImageAttributes = new ImageAttributes();

			var myNewImage = new Bitmap(myImage.Width, myImage.Height);
			var myGraphics = Graphics.FromImage(myNewImage);

			myImageAttributes.SetColorMatrix(myMatrix);

			myGraphics.DrawImage(myImage,
			   new Rectangle(0, 0, myImage.Width, myImage.Height),
			   0, 0, myImage.Width, myImage.Height, GraphicsUnit.Pixel, myImageAttributes);

			myImage.Dispose();
			myImage = myNewImage;
			myGraphics.Dispose();
			myImageAttributes.Dispose();
		}


		public Image Crop(int top, int left, int bottom, int right)
		{
			// Bottom and right are absolute edges, not margins. With a 400x300 image, Crop(0, 0,
			// 200, 100) gives height 200 and width 100, cut from the top-left corner.
			var height = bottom - top;
			var width = right - left;

			// A non-positive size keeps that dimension whole.
			width = width <= 0 ? Width : width;
			height = height <= 0 ? Height : height;
			
			if (height > 0 && height < Height)
			{
				var diffHeight = Height - height;
				// A negative top centres the cut vertically: cutting 300 rows down to 200 starts
				// at row 50.
				var cropRect = top >= 0 ? new Rectangle(0, top, Width, height) : new Rectangle(0, diffHeight / 2, Width, height);
				var croppedImage = _bitmap.Clone(cropRect, _bitmap.PixelFormat);
				_bitmap.Dispose();
				_bitmap = croppedImage;
			}
			Height = height;

			if (width > 0 && width < Width)
			{
				var diffWidth = Width - width;
				var cropRect = left >= 0 ? new Rectangle(left, 0, width, Height) : new Rectangle(diffWidth / 2, 0, width, Height);
				var croppedImage = _bitmap.Clone(cropRect, PixelFormat.Undefined);
				_bitmap.Dispose();
				_bitmap = croppedImage;
			}
			Width = width;
			
			return this;
	}
}
}
