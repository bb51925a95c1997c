/*
 * Registers, once per instance, a route that sends URLs of the form image-path/conversion, such as
 * /a.jpg/w=200+h=100, to ParrotRouteHandler.
 */
using System.Web.Routing;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using Parrot.Web.Routing;

namespace Parrot.Web
{
	[InitializableModule]
	[ModuleDependency(typeof(InitializationModule))]
	public class ParrotInitialization : IInitializableModule
	{
		private bool _initialized;

		public void Initialize(InitializationEngine context)
		{
			if (_initialized)
			{
				return;
			}

			// Inserted first so it is tried before every other route; the constraint requires the
			// filename to end in jpg, png, gif or bmp, in any case.
			RouteTable.Routes.Insert(0, new GreedyRoute("{*filename}/{conversion}", new ParrotRouteHandler())
			{
				Constraints = new RouteValueDictionary { { "filename", @"([^\s]+(\.(?i)(jpg|png|gif|bmp))$)" } }	
			});
			_initialized = true;
		}

		public void Uninitialize(InitializationEngine context)
		{
		}

		public void Preload(string[] parameters)
		{
		}
	}
}
