// Stand-in for IIS/xsp: serves a folder as an ASP.NET application on 127.0.0.1 under Mono.
// Usage: mono example/bin/WebHost.exe <site folder> <port>
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
	public class Program
	{
		public static void Main(string[] args)
		{
			var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Path.GetFullPath(args[0]));
			host.Run("http://127.0.0.1:" + args[1] + "/");
		}
	}

	public class Host : MarshalByRefObject
	{
		public void Run(string prefix)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Console.WriteLine("Serving on " + prefix);
			while (true)
			{
				// Requests are served one at a time on this thread, unlike IIS, which handles them
				// concurrently.
				HttpRuntime.ProcessRequest(new WorkerRequest(listener.GetContext()));
			}
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	// Hands one HttpListener request to the ASP.NET pipeline and its answer back.
	public class WorkerRequest : SimpleWorkerRequest
	{
		private readonly HttpListenerContext _context;
		private readonly MemoryStream _body = new MemoryStream();

		public WorkerRequest(HttpListenerContext context)
			: base(context.Request.Url.AbsolutePath.Substring(1), context.Request.Url.Query.TrimStart('?'), null)
		{
			_context = context;
		}

		// The whole path is the file path, as IIS gives it, so routes see it all.
		public override string GetFilePath()
		{
			return _context.Request.Url.AbsolutePath;
		}

		public override string GetPathInfo()
		{
			return "";
		}

		public override string GetHttpVerbName()
		{
			return _context.Request.HttpMethod;
		}

		public override string GetKnownRequestHeader(int index)
		{
			return _context.Request.Headers[GetKnownRequestHeaderName(index)];
		}

		public override string GetUnknownRequestHeader(string name)
		{
			return _context.Request.Headers[name];
		}

		public override void SendStatus(int statusCode, string statusDescription)
		{
			_context.Response.StatusCode = statusCode;
		}

		public override void SendKnownResponseHeader(int index, string value)
		{
			SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
		}

		public override void SendUnknownResponseHeader(string name, string value)
		{
			if (name != "Content-Length" && name != "Transfer-Encoding")
				_context.Response.Headers[name] = value;
		}

		public override void SendResponseFromMemory(byte[] data, int length)
		{
			_body.Write(data, 0, length);
		}

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (var file = File.OpenRead(filename))
			{
				file.Position = offset;
				var buffer = new byte[length < 0 ? file.Length - offset : length];
				file.Read(buffer, 0, buffer.Length);
				_body.Write(buffer, 0, buffer.Length);
			}
		}

		/// <summary>
		/// Nothing reaches the client until EndOfRequest, so the whole response is buffered, unlike
		/// IIS, which can send data on each flush.
		/// </summary>
		public override void FlushResponse(bool finalFlush)
		{
		}

		public override void EndOfRequest()
		{
			_context.Response.ContentLength64 = _body.Length;
			_context.Response.OutputStream.Write(_body.ToArray(), 0, (int)_body.Length);
			_context.Response.Close();
		}
	}
}
