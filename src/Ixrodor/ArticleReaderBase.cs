/*
 * Subclasses implement GetNewCommentsImpl, and the sealed GetNewComments post-processes its
 * errors. A WebException caused by a timeout reaches the handler as a TimeoutException that wraps
 * the original. Any other WebException that carries an HTTP response is logged to the console with
 * its status code and then passed on unchanged, along with the result.
 */
using System;
using System.Net;

namespace Ixrodor {

	public abstract class ArticleReaderBase : ArticleReader {

		public abstract void GetNewCommentsImpl<T>(CommentArchiveHandler<T> handler, T state);

		public sealed override void GetNewComments<T>(CommentArchiveHandler<T> handler, T state) {
			this.GetNewCommentsImpl<T>((result, error, _state) => {
				if (error != null && error is WebException) {
					var webEx = (WebException)error;
					var res = webEx.Response;
					switch (webEx.Status) {
						case WebExceptionStatus.Timeout:
							handler(result, new TimeoutException("通信がタイムアウトしました", webEx), _state);
							return;
						default: {
							var httpRes = res as HttpWebResponse;
							if (httpRes != null) {
                                Console.WriteLine("[HTTP] {0}: {1} {2}", webEx.Status, (int)httpRes.StatusCode, httpRes.StatusDescription);
							}
						} break;
					}
				}
				handler(result, error, _state);
			}, state);
		}

	}

}
