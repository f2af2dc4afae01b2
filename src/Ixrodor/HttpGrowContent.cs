/*
 * Downloads a growing HTTP resource bit by bit: each request asks only for bytes past what has
 * been read, and ReadSize records how far the content has been taken. RetrieveData builds the
 * request through GetRequestObject and reads the status code to update ReadSize and the stored
 * entity tag. It then hands the response or an error to a callback, and the synchronous overload
 * waits for that callback. A 304, an unsatisfiable range or an unchanged length all reach the
 * handler with a null response and null error, meaning nothing new. Reset sets ReadSize back to
 * zero so the next request fetches from the start.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace Ixrodor
{
    public class HttpGrowContent : DisposableImpl
    {
		/// <summary>
		/// Parses a Content-Range value such as "bytes 500-799/800" into first byte, last byte and
		/// total length.
		/// </summary>
		private static readonly Regex reRange = new Regex(@"bytes\s+(?:(?<p0>\d*)-(?<p1>\d*)|\*)/(?:(?<length>\d+)|\*)", RegexOptions.ExplicitCapture);
        private static readonly string UserAgent = "Monazilla/1.00";
        private readonly Uri url;
        private string etag;
        private long size;

		public HttpGrowContent(Uri url)
		{
			this.url = url;
		}
        protected override void DisposeImpl()
        {
        }

        /// <summary>
        /// Read and written through Interlocked so the callback thread and the calling thread
        /// always see a whole 64-bit value.
        /// </summary>
        public long ReadSize { get { return Interlocked.Read(ref size); } set { Interlocked.Exchange(ref size, value); } }

        public void Reset()
        {
            ReadSize = 0;
        }

        /// <summary>
        /// Drops a leading W/ so the tag can be sent back in If-None-Match; null stays null.
        /// </summary>
        private static string getStrongETag(string etag)
        {
            if (etag == null)
                return null;
            else if (etag.StartsWith("W/"))
                return etag.Substring(2);
            else
                return etag;
        }

        public void RetrieveData<T>(int offset, HttpWebResponseHandler<T> handler, T state)
        {
            var request = GetRequestObject(offset);
            request.BeginGetResponse(ar =>
            {
                try
                {
                    var response = (HttpWebResponse)request.EndGetResponse(ar);
                    try
                    {
                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.OK:
                                etag = getStrongETag(response.Headers[HttpResponseHeader.ETag]);
                                // The server sent the whole body instead of a range, so the bytes
                                // already read are compared against the new full length.
                                if (ReadSize > 0)
                                {
                                    if (response.ContentLength > ReadSize)
                                    {
                                        // Example: 500 bytes read and a full length of 800, so the
                                        // first 500 bytes are skipped and the handler reads the
                                        // remaining 300.
                                        response.GetResponseStream().Skip(ReadSize);
                                    }
                                    else if (response.ContentLength == ReadSize)
                                    {
                                        response.Close();
                                        handler(null, null, state);
                                        return;
                                    }
                                    else
                                    {
                                        // A shorter body means the content was replaced; ReadSize
                                        // is cleared so the next request starts over.
                                        ReadSize = 0;
                                        response.Close();
                                        handler(null, new InvalidDataException("コンテンツが縮小しました"), state);
                                        return;
                                    }
                                }
                                ReadSize = response.ContentLength;
                                break;

                            case HttpStatusCode.NotModified:
                                response.Close();
                                handler(null, null, state);
                                return;

                            case HttpStatusCode.PartialContent:
                                var m = reRange.Match(response.Headers[HttpResponseHeader.ContentRange] ?? "");
                                if (!m.Success)
                                    throw new InvalidDataException("PartialContent が ContentRange を含んでいません");
                                var begin = long.Parse(m.Groups["p0"].Value);
                                var last = long.Parse(m.Groups["p1"].Value);
                                var totalsize = long.Parse(m.Groups["length"].Value);
                                etag = getStrongETag(response.Headers[HttpResponseHeader.ETag]);
                                // For "bytes 500-799/800" this sets ReadSize to 800, the position
                                // just after the last byte received.
                                ReadSize = last + 1;
                                break;

                            default:
                                ReadSize = 0;
                                throw new ApplicationException("予期しない応答です: " + response.StatusCode);
                        }

                        // The response stays open here for the handler to read; the catch below
                        // closes it only when an exception escapes before this point.
                        handler(response, null, state);
                    }
                    catch (Exception)
                    {
                        response.Close();
                        throw;
                    }
                }
                catch (WebException e)
                {
                    var response = e.Response as HttpWebResponse;
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        // HttpWebRequest raises 304 and 416 as a WebException; both mean no new
                        // data, so they are reported like an unchanged resource.
                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.NotModified:
                                response.Close();
                                handler(null, null, state);
                                return;
                            case HttpStatusCode.RequestedRangeNotSatisfiable:
                                response.Close();
                                handler(null, null, state);
                                return;
                        }
                    }
                    handler(response, e, state);
                }
                catch (Exception e)
                {
                    handler(null, e, state);
                }
            }, state);
        }

        public HttpWebResponse RetrieveData(int offset)
        {
            HttpWebResponse response = null;
            Exception ex = null;
            // Blocks the caller until the asynchronous callback stores its result and sets the
            // event; an error is then rethrown on the calling thread.
            using (var signal = new ManualResetEvent(false))
            {
                this.RetrieveData<int>(offset, (result, error, state) =>
                {
                    response = result;
                    ex = error;
                    signal.Set();
                }, 0);
                signal.WaitOne();
            }
            if (ex != null)
                throw ex;
            return response;
        }

        private HttpWebRequest GetRequestObject(int offset)
        {
            var request = WebRequest.Create(url) as HttpWebRequest;
            request.UserAgent = UserAgent;
            request.ReadWriteTimeout = 3000;
            request.Timeout = 5000;
            request.KeepAlive = true;
            try
            {
                // If setting the policy throws NotImplementedException, the request goes on
                // without it and relies on the no-cache headers below.
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Reload);
            }
            catch (NotImplementedException)
            {
            }
            // Asks for bytes from ReadSize plus offset onward when that sum is positive, and only
            // then adds If-None-Match; the checked cast throws OverflowException when ReadSize
            // exceeds int range.
            if (ReadSize + offset > 0)
            {
                request.AddRange(checked((int)ReadSize) + offset);
                if (etag != null)
                    request.Headers[HttpRequestHeader.IfNoneMatch] = etag;
            }
            request.Headers[HttpRequestHeader.Pragma] = "no-cache";
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return request;
        }
    }
}
