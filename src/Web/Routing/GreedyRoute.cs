/*
 * Matches a request by splitting its app-relative path at the last slash into two named values,
 * then rejects it unless each constrained value matches its whole pattern, ignoring case.
 * GetVirtualPath gives null, so this route never builds URLs.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Routing;

namespace Parrot.Web.Routing
{
	// A route whose catch-all comes first: the last path segment is the second value, all before it the first.
	public class GreedyRoute : RouteBase
	{
		private readonly string[] _names;
		private readonly IRouteHandler _routeHandler;

		public RouteValueDictionary Constraints { get; set; }

		public GreedyRoute(string url, IRouteHandler routeHandler)
		{
			// For "{*filename}/{conversion}" the word runs are filename and conversion, in
			// template order.
			_names = Regex.Matches(url, @"\w+").Cast<Match>().Select(m => m.Value).ToArray();
			_routeHandler = routeHandler;
		}

		public override RouteData GetRouteData(HttpContextBase httpContext)
		{
			// Substring(2) drops the leading "~/", so "~/media/photo.jpg/w=200" becomes
			// "media/photo.jpg/w=200".
			var path = httpContext.Request.AppRelativeCurrentExecutionFilePath.Substring(2) + httpContext.Request.PathInfo;
			var index = path.LastIndexOf('/');
			// No slash, a slash at position 0, or a trailing slash leaves one side empty, so there
			// is no match.
			if (index <= 0 || index == path.Length - 1)
				return null;

			var routeData = new RouteData(this, _routeHandler);
			routeData.Values[_names[0]] = path.Substring(0, index);
			routeData.Values[_names[1]] = path.Substring(index + 1);

			foreach (var constraint in Constraints)
			{
				var value = routeData.Values[constraint.Key] as string;
				// The ^( )$ wrapping makes a pattern match the whole value, not part of it.
				if (!Regex.IsMatch(value, "^(" + constraint.Value + ")$", RegexOptions.IgnoreCase))
					return null;
			}
			return routeData;
		}

		public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
		{
			return null;
		}
	}
}
