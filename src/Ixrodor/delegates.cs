/*
 * Callback shapes for asynchronous HTTP results; state is passed through unchanged.
 */
using System;
using System.Net;

namespace Ixrodor
{
	public delegate void HttpWebContentsHandler<T>(HttpWebResponse response, byte[] contents, Exception error, T state);
	public delegate void HttpWebResponseHandler<T>(HttpWebResponse response, Exception error, T state);
}
