/*
 * Keeps the last article ranking and, on each update, sorts the previous entries by how their
 * position changed.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixrodor
{
	public class ArticleRanking
	{
		readonly List<ArticleInfo> ranking = new List<ArticleInfo>();
		readonly List<ArticleInfo> stbl = new List<ArticleInfo>();
		readonly List<ArticleInfo> rise = new List<ArticleInfo>();
		readonly List<ArticleInfo> desc = new List<ArticleInfo>();
		readonly List<ArticleInfo> make = new List<ArticleInfo>();
		readonly List<ArticleInfo> drop = new List<ArticleInfo>();

		public ArticleRanking()
		{
		}

		public ArticleInfo this[int rank] { get { return this.ranking[rank]; } }
		public ArticleInfo[] StableArticles { get { return this.stbl.ToArray(); } }
		public ArticleInfo[] RisingArticles { get { return this.rise.ToArray(); } }
		public ArticleInfo[] DescentArticles { get { return this.desc.ToArray(); } }
		public ArticleInfo[] ComingArticles { get { return this.make.ToArray(); } }
		public ArticleInfo[] DroppedArticles { get { return this.drop.ToArray(); } }

		/// <summary>
		/// Returns how many entries moved, dropped or appeared, and replaces the ranking with the
		/// new list. Example: old [A,B,C], new [B,A,D]: A goes from 0 to 1 and is descent, B goes
		/// from 1 to 0 and is rising, C is dropped, D is coming, and 4 is returned.
		/// </summary>
		public int Update(ArticleInfo[] list)
		{
			int change = 0;
			// Marks which new entries matched an old one; entries never marked are the new
			// arrivals.
			var arrived = new bool[list.Length];
			this.stbl.Clear();
			this.rise.Clear();
			this.desc.Clear();
			this.make.Clear();
			this.drop.Clear();
			for (int i = 0; i < this.ranking.Count; ++i)
			{
				ArticleInfo old = this.ranking[i];
				// Searching from the end means that when a key appears twice in the new list, the
				// later position is the one used.
				int j = list.Length - 1; for (; j >= 0; --j) {
					if (list[j].Key == old.Key) {
						arrived[j] = true;
						break;
					}
				}
				if (j < 0) {
					// drop
					this.drop.Add(old);
					++change;
				}
				else if (j < i) {
					// rise
					this.rise.Add(old);
					++change;
				}
				else if (j > i) {
					// desc
					this.desc.Add(old);
					++change;
				}
				else {
					// stable
					this.stbl.Add(old);
				}
			}
			for (int i = 0; i < list.Length; ++i) {
				if (!arrived[i]) {
					this.make.Add(list[i]);
					++change;
				}
			}

			this.ranking.Clear();
			this.ranking.AddRange(list);
			return change;
		}
	}
}
