/*
 * Hands every routed request to a new ParrotHttpHandler, one per request.
 */
using System.Web;
using System.Web.Routing;

namespace Parrot.Web
{
	public class ParrotRouteHandler : IRouteHandler
	{
		public IHttpHandler GetHttpHandler(RequestContext requestContext)
		{
			return new ParrotHttpHandler();
		}
	}
}
