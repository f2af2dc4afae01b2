/*
 * Pairs a Comment with the author, trip, mail, hash, identifier, time and article title taken from
 * it, and defines a list of comments that records request and response timing.
 */
using System;
using System.Collections.Generic;

namespace Ixrodor
{
	public sealed class CommentContents
	{
		public readonly Comment Source;
		public readonly string author;
		public readonly string trip;
		public readonly string mail;
		public readonly string hash;
		public readonly string beId;

		public readonly DateTime? Time;
		public readonly string ArticleTitle;

		/// <summary>
		/// The source comment must not be null; every other value may be null.
		/// </summary>
		public CommentContents(Comment source, string author, string trip, string mail, string hash, string beid, DateTime? time, string articleTitle)
		{
			if (source == null) throw new ArgumentNullException("source");
			this.Source = source;
			this.author = author;
			this.trip = trip;
			this.mail = mail;
			this.hash = hash;
			this.beId = beid;
			this.Time = time;
			this.ArticleTitle = articleTitle;
		}

		public int Number { get { return this.Source.Number; } }
		public string[] Body { get { return this.Source.Body; } }
		public CommentType Type { get { return this.Source.Type; } }
		public string Author { get { return this.author; } }
		public string Trip { get { return this.trip; } }
		public string Mail { get { return this.mail; } }
		public string Hash { get { return this.hash; } }
		public string BeId { get { return this.beId; } }

		/// <summary>
		/// Takes the shortcut to true when both wrap the same Comment instance. Otherwise the
		/// comments must match by Comment's == (number, masked type, body and data) and the author,
		/// mail, trip, hash, identifier and time must all be equal; ArticleTitle is not compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = (CommentContents)obj;
			if (other == null) return false;
			if (object.ReferenceEquals(this.Source, other.Source)) return true;
			return this.Source == other.Source
				&& string.Equals(this.Author, other.Author)
				&& string.Equals(this.Mail, other.Mail)
				&& string.Equals(this.Trip, other.Trip)
				&& string.Equals(this.Hash, other.Hash)
				&& string.Equals(this.BeId, other.BeId)
				&& this.Time == other.Time;

		}
		public override int GetHashCode()
		{
			// The hash is the comment number, which is consistent with Equals because equal
			// contents always share the same number.
			return this.Source.GetHashCode();
		}
	}

	public class CommentArchive : List<Comment>
	{
		/// <summary>
		/// Set from Chronos.UtcNow when the archive is created; the other times stay null until
		/// assigned.
		/// </summary>
		public DateTime RequestTime = Chronos.UtcNow;
		public DateTime? ResponseTime;
		public DateTime? ServerTime;
		public bool ServerClockChanged;
	}
}
