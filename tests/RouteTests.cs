/*
 * Drives GreedyRoute with hand-made context and request subclasses that supply only the
 * app-relative path, and checks that the image-extension constraint decides which paths split into
 * filename and conversion.
 */
using System.Web;
using System.Web.Routing;
using Parrot.Web;
using Parrot.Web.Routing;
using Xunit;

namespace Parrot.Tests
{
	public class RouteTests
	{
		class Request : HttpRequestBase
		{
			private readonly string _path;

			public Request(string path)
			{
				_path = path;
			}

			public override string AppRelativeCurrentExecutionFilePath
			{
				// The "~/" prefix is what GreedyRoute cuts off before splitting.
				get { return "~/" + _path; }
			}

			public override string PathInfo
			{
				get { return ""; }
			}
		}

		class Context : HttpContextBase
		{
			private readonly HttpRequestBase _request;

			public Context(string path)
			{
				_request = new Request(path);
			}

			public override HttpRequestBase Request
			{
				get { return _request; }
			}
		}

		[Fact]
		public void GreedyRouteSplitsTheLastSegmentOffImagePathsOnly()
		{
			var route = new GreedyRoute("{*filename}/{conversion}", new ParrotRouteHandler())
			{
				Constraints = new RouteValueDictionary { { "filename", @"([^\s]+(\.(?i)(jpg|png|gif|bmp))$)" } }
			};

			var data = route.GetRouteData(new Context("media/photo.jpg/w=200+h=100"));
			Assert.Equal("media/photo.jpg", data.Values["filename"]);
			Assert.Equal("w=200+h=100", data.Values["conversion"]);
			Assert.IsType<ParrotRouteHandler>(data.RouteHandler);
			// Upper-case extensions pass through the pattern's (?i) and the route's IgnoreCase.
			Assert.Equal("a/LOGO.PNG", route.GetRouteData(new Context("a/LOGO.PNG/cw=10")).Values["filename"]);

			// The last slash here gives filename "media", which has no image extension, so the
			// constraint rejects it.
			Assert.Null(route.GetRouteData(new Context("media/photo.jpg")));
			// The slash is the last character, so GetRouteData returns before any constraint runs.
			Assert.Null(route.GetRouteData(new Context("media/photo.jpg/")));
			// notes.txt fails the extension pattern.
			Assert.Null(route.GetRouteData(new Context("media/notes.txt/w=200")));
		}
	}
}
