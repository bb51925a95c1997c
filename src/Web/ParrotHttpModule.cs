/*
 * Hands image requests that carry a query string to ParrotHttpHandler after ASP.NET has chosen a
 * handler, so a URL like /a.jpg?w=200 gets transformed.
 */
using System;
using System.Web;

namespace Parrot.Web
{
	public class ParrotHttpModule : IHttpModule
	{
		public void Init(HttpApplication context)
		{
			context.PostMapRequestHandler += PostMapRequestHandler;
		}

		void PostMapRequestHandler(object sender, EventArgs e)
		{
			var ctx = ((HttpApplication)sender).Context;

			// A case-insensitive substring test, so ".jpg" anywhere in the path matches.
			if (ctx.Request.Path.ToLower().Contains(".jpg") || ctx.Request.Path.ToLower().Contains(".png"))
            {
				if (ctx.Request.QueryString.Count > 0)
				{
					ctx.Handler = new ParrotHttpHandler();
				}

			}
		}

		public void Dispose()
		{
		}
	}
}
