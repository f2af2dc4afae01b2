/*
 * Posts a message through a subclass, turning timeouts and web failures into null.
 */
using System;
using System.Net;

namespace Ixrodor
{
	public abstract class PostingSession
	{
		public abstract ArticleDesc ArticleDesc{get;}
		public abstract string Author{get;}
		public abstract string Trip{get;}
		public abstract string Mail{get;}
		public abstract string[] Body{get;}
		protected abstract string PostMessageImpl(PostingContext context, TimeSpan timeout, IWebProxy proxy);
		/// <summary>
		/// Returns null on TimeoutException or WebException; any other exception reaches the
		/// caller.
		/// </summary>
		public string PostMessage(PostingContext context, TimeSpan timeout, IWebProxy proxy)
		{
			try
			{
				return PostMessageImpl(context, timeout, proxy);
			}
			catch (TimeoutException)
			{
				return null;
			}
			catch (WebException)
			{
				return null;
			}
		}
	}
}
