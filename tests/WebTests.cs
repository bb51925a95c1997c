/*
 * Runs end-to-end tests against the example site served by WebHost in a child mono process,
 * started once for the class through an xUnit class fixture and killed on dispose. Requests go
 * through HttpWebRequest, with error statuses returned as responses instead of thrown. The tests
 * check converted sizes and PNG output, the 304 answer to If-Modified-Since, and that a missing
 * file gives no image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Parrot.Tests
{
	// Starts the example site on the stand-in web host, as the README does, for the web tests.
	public class Site : IDisposable
	{
		public readonly string Url;
		private readonly Process _host;

		public Site()
		{
			// Four levels up from the test binaries is the folder holding example/, which the host
			// command line is relative to.
			var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
			// Binding port 0 lets the OS pick a free port, which is released for the host to take.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var start = new ProcessStartInfo("mono", "example/bin/WebHost.exe example " + port)
			{
				WorkingDirectory = root,
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			_host = Process.Start(start);
			// Blocks until the host prints its line, which comes only after its listener has
			// started; what follows "Serving on " is the base URL.
			Url = _host.StandardOutput.ReadLine().Replace("Serving on ", "");
		}

		public void Dispose()
		{
			_host.Kill();
		}
	}

	public class WebTests : IClassFixture<Site>
	{
		private readonly Site _site;

		public WebTests(Site site)
		{
			_site = site;
		}

		HttpWebResponse Send(string path, DateTime? ifModifiedSince = null)
		{
			var request = (HttpWebRequest)WebRequest.Create(_site.Url + path);
			if (ifModifiedSince != null)
				request.IfModifiedSince = ifModifiedSince.Value;
			try
			{
				return (HttpWebResponse)request.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				// HttpWebRequest throws for statuses such as 304 and 404; the response carried by
				// the exception is returned so tests can assert on its status.
				return (HttpWebResponse)e.Response;
			}
		}

		Size SizeOf(string path)
		{
			using (var response = Send(path))
			{
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
				var image = new Bitmap(response.GetResponseStream());
				// Every conversion is expected back as PNG, even from a JPEG source.
				Assert.Equal(ImageFormat.Png, image.RawFormat);
				return image.Size;
			}
		}

		[Fact]
		public void ResizeByRoute()
		{
			// The photo is 400x300; fitting it in 200x100 keeps the ratio, so height limits it:
			// 100 high and 400*100/300 = 133 wide.
			Assert.Equal(new Size(133, 100), SizeOf("media/photo.jpg/w=200+h=100"));
		}

		[Fact]
		public void CropByRouteAloneAndAfterResize()
		{
			Assert.Equal(new Size(100, 300), SizeOf("media/photo.jpg/cw=100"));
			// The 100x50 result shows the resize to 200x150 runs before the crop; cropping first
			// and then widening to 200 would give 200x100.
			Assert.Equal(new Size(100, 50), SizeOf("media/photo.jpg/w=200+cw=100+ch=50"));
			Assert.Equal(new Size(300, 40), SizeOf("media/logo.png/ch=40"));
		}

		[Fact]
		public void ResizeByQueryString()
		{
			Assert.Equal(new Size(100, 75), SizeOf("media/photo.jpg?w=100"));
			// v=3 leaves the photo at its own 400x300.
			Assert.Equal(new Size(400, 300), SizeOf("media/photo.jpg?v=3"));
		}

		[Fact]
		public void ImageBuilderReadsFromTheSiteAgainAndAgain()
		{
			// Three reads without the cache check that each fetch from the site succeeds, not only
			// the first.
			for (var i = 0; i < 3; i++)
				Assert.NotEmpty(new Parrot.Core.ImageBuilder(new Uri(_site.Url + "media/logo.png")).WithoutCache.Get().ImageData);
		}

		[Fact]
		public void IfModifiedSinceGives304()
		{
			// The first request only primes the conversion, so the second one's Last-Modified is
			// the date a repeat request sends back.
			Send("media/photo.jpg/w=50").Close();
			DateTime lastModified;
			using (var response = Send("media/photo.jpg/w=50"))
			{
				lastModified = response.LastModified;
			}
			using (var response = Send("media/photo.jpg/w=50", lastModified))
			{
				Assert.Equal(HttpStatusCode.NotModified, response.StatusCode);
			}
		}

		[Fact]
		public void MissingFileGivesNoImage()
		{
			using (var response = Send("media/none.jpg/w=50"))
			{
				// Only a non-OK status is asserted, not which one.
				Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
			}
		}
	}
}
