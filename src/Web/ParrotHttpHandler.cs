/*
 * Serves a transformed CMS image, reading resize and crop options from the route's conversion
 * segment or from the query string. It resolves the path to a MediaData item, builds the
 * transformation chain and fetches bytes through the cache. It answers 304 when the client's copy
 * is current. Otherwise it sets long-lived public caching headers, with a Last-Modified truncated
 * to seconds and an ETag derived from it.
 */
using System;
using System.Web;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using Parrot.Core;

namespace Parrot.Web
{
	public class ParrotHttpHandler : IHttpHandler
	{
		public void ProcessRequest(HttpContext context)
		{
			
			
			var requestedPath = "/" + context.Request.RequestContext.RouteData.Values["filename"];
			var mediaRoute = context.Request.RequestContext.RouteData.Values["conversion"] as string;

			// No conversion segment means the module mapped this handler for a plain URL with a
			// query string.
			if (mediaRoute == null)
			{
				requestedPath = context.Request.Path;
				mediaRoute = context.Request.QueryString.ToString();
			}

			// Lets a route segment such as "w=200+h=100" parse like the query "w=200&h=100".
			mediaRoute = mediaRoute.Replace('+', '&');
			var query = HttpUtility.ParseQueryString(mediaRoute);
			
			var urlResolver = ServiceLocator.Current.GetInstance<UrlResolver>();

			
			var mediaData = urlResolver.Route(new UrlBuilder(requestedPath)) as MediaData;
			var imgBuilder = new ImageBuilder(mediaData,requestedPath);

			// A missing w or h becomes 0, which Image.Resize fills in from the aspect ratio; a
			// value that is not a number makes int.Parse throw.
			if (query["w"] != null || query["h"] != null)
				imgBuilder = imgBuilder.Resize(int.Parse(query["w"] ?? "0"), int.Parse(query["h"] ?? "0"));

			// cw and ch are passed as right and bottom, with top and left 0, so the cut starts at
			// the top-left corner.
			if (query["cw"] != null || query["ch"] != null)
				imgBuilder = imgBuilder.Crop(0, 0, int.Parse(query["ch"] ?? "0"), int.Parse(query["cw"] ?? "0"));

			var image = imgBuilder.Get();

			if (!CheckIfModifiedSince(context, image.LastCacheWriteTime))
			{
				context.Response.AddHeader("Content-Length", "0");
				context.Response.StatusCode = 304;
				return;
			}

			SetHeaders(context, image, requestedPath);

			context.Response.BinaryWrite(image.ImageData);
			context.Response.End();
		}

		/// <summary>
		/// Returns true, meaning send the body, when the header is missing or unparseable, or when
		/// the image is more than one second newer than the header's time.
		/// </summary>
		bool CheckIfModifiedSince(HttpContext context, DateTime modifiedDate)
		{
			DateTime parsedHeaderDateTime;
			var ifModifiedSince = context.Request.Headers["If-Modified-Since"];
			var parsed = DateTime.TryParse(ifModifiedSince, out parsedHeaderDateTime);

			if (parsed)
			{
				// http headers don't have milliseconds, so round up to seconds to compare
				return modifiedDate > parsedHeaderDateTime.ToUniversalTime().AddSeconds(1);
			}
			return true;
		}

		private static void SetHeaders(HttpContext context, Image image, string requestedPath)
		{
			var dt = image.LastCacheWriteTime;
			// Milliseconds are dropped so that Last-Modified matches the value the client sends
			// back.
			var lastModified = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, 0, DateTimeKind.Utc); // round to seconds
			var now = DateTime.UtcNow;
			// A time ahead of the clock is capped at the current whole second, since Last-Modified
			// may not lie in the future.
			if(lastModified > now)
				lastModified = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
			var eTag = GenerateETag(lastModified, now);
			var fileName = VirtualPathUtility.GetFileName(requestedPath);
			if (fileName != null)
				context.Response.ContentType = MimeMapping.GetMimeMapping(fileName);
			context.Response.Cache.SetExpires(now.AddYears(10));
			context.Response.Cache.SetLastModified(lastModified);
			context.Response.Cache.SetETag(eTag);
			context.Response.Cache.SetCacheability(HttpCacheability.Public);
		}

		private static string GenerateETag(DateTime lastModified, DateTime now)
		{
			// The etag has the form "[W/]FFFFFFFF", where the F are hex chars from
			// the lastModified date and W/ is a weak indicator used if this version
			// of the file is only a few seconds old.
			var lmt = lastModified.ToFileTime();
			// ToFileTime counts 100-nanosecond intervals, so the 30,000,000 below is 3 seconds.
			var curtime = now.ToFileTime();
			var quoted = lmt.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
			// 3 seconds
			if ((curtime - lmt) <= 30000000)
			{
				return "W/\"" + quoted + "\"";
			}
			return "\"" + quoted + "\"";
		}

		/// <summary>
		/// The handler keeps no per-request fields, so one instance can serve many requests.
		/// </summary>
		public bool IsReusable
		{
			get { return true; }
		}
	}
}
