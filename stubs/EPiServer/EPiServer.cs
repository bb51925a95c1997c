// Stand-in for EPiServer CMS, the host program that loads Parrot: only the members that src/ calls.
using System;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using EPiServer.Core;

namespace EPiServer
{
	public class UrlBuilder
	{
		public UrlBuilder(string url)
		{
			Path = url;
		}

		public string Path { get; private set; }
	}
}

namespace EPiServer.Core
{
	public class MediaData
	{
		public Blob BinaryData { get; set; }
	}

	public class Blob
	{
		private readonly string _path;

		public Blob(string path)
		{
			_path = path;
		}

		public Stream OpenRead()
		{
			return File.OpenRead(_path);
		}
	}
}

namespace EPiServer.ServiceLocation
{
	public class ServiceLocator
	{
		private static readonly ServiceLocator _current = new ServiceLocator();

		public static ServiceLocator Current
		{
			get { return _current; }
		}

		/// <summary>
		/// Makes a new T on every call, whereas EPiServer's locator resolves the service registered
		/// in its container.
		/// </summary>
		public T GetInstance<T>() where T : new()
		{
			return new T();
		}
	}
}

namespace EPiServer.Web.Routing
{
	public class UrlResolver
	{
		// The site's media are the files under the application's folder.
		public MediaData Route(UrlBuilder url)
		{
			var path = HostingEnvironment.MapPath(url.Path);
			return File.Exists(path) ? new MediaData { BinaryData = new Blob(path) } : null;
		}
	}
}

namespace EPiServer.Web
{
	public class InitializationModule
	{
	}
}

namespace EPiServer.Framework
{
	[AttributeUsage(AttributeTargets.Class)]
	public class InitializableModuleAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ModuleDependencyAttribute : Attribute
	{
		/// <summary>
		/// The dependency is ignored here, and the engine below does not order modules by it as
		/// EPiServer does.
		/// </summary>
		public ModuleDependencyAttribute(Type dependency)
		{
		}
	}

	public interface IInitializableModule
	{
		void Initialize(Initialization.InitializationEngine context);
		void Uninitialize(Initialization.InitializationEngine context);
		void Preload(string[] parameters);
	}
}

namespace EPiServer.Framework.Initialization
{
	public class InitializationEngine
	{
		// Starts every loaded module marked [InitializableModule], as the CMS does at start.
		public void Initialize()
		{
			var modules = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
				.Where(t => t.IsDefined(typeof(InitializableModuleAttribute), false));
			foreach (var type in modules)
			{
				((IInitializableModule)Activator.CreateInstance(type)).Initialize(this);
			}
		}
	}
}
