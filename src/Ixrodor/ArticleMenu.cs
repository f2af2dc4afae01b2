/*
 * Holds the result of one article-list request, with its request and response times and an
 * optional server time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ixrodor
{
	public class ArticleMenu : IEnumerable<ArticleInfo>
	{
		public readonly DateTime RequestLocalTime;
		public readonly DateTime RespondLocalTime;
		public readonly DateTime? RespondServerTime;
		private readonly ArticleInfo[] list;
		/// <summary>
		/// Leaves the list null, so HasResponse is false and RespondServerTime stays null.
		/// </summary>
		public ArticleMenu(DateTime reqTime, DateTime resTime)
		{
			this.RequestLocalTime = reqTime;
			this.RespondLocalTime = resTime;
		}
		public ArticleMenu(DateTime reqTime, DateTime resTime, DateTime? serverTime, ArticleInfo[] list)
		{
			if (list == null) throw new ArgumentNullException("list");
			// Both local times must already be UTC, or ArgumentException is thrown.
			if (reqTime.Kind != DateTimeKind.Utc) throw new ArgumentException();
			if (resTime.Kind != DateTimeKind.Utc) throw new ArgumentException();
			this.RequestLocalTime = reqTime;
			this.RespondLocalTime = resTime;
			if (serverTime != null)
			this.RespondServerTime = serverTime.Value.ToUniversalTime();
			this.list = list;
		}

		public bool HasResponse { get { return this.list != null; } }
		public ArticleInfo this[int index] { get { return this.list[index]; } }

		public IEnumerator<ArticleInfo> GetEnumerator()
		{
			return this.list.AsEnumerable().GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.list.GetEnumerator();
		}
	}
}
