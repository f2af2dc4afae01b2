/*
 * Holds one article's copy of a comment's contents. Key, source, number and time are fixed at
 * construction; the other fields stay writable.
 */
using System;


namespace Ixrodor
{
    public sealed class Message
    {
        public readonly ArticleKey ArticleKey;
        public readonly Comment Source;
        public readonly int Number;
        public CommentType Type;
        public string[] Body;
        public string Author;
        public string Trip;
        public string Mail;
        public string Hash;
        public string BeId;
        public bool MyComment;
        public bool ReplyForMe;
        public readonly DateTime? Time;


        public Message(ArticleKey articleKey, CommentContents contents)
        {
            if (contents == null) throw new ArgumentNullException("contents");

            this.ArticleKey = articleKey;
            this.Source = contents.Source;
            this.Number = contents.Number;
            this.Type = contents.Type;
            // Cloning the array keeps later edits to Body from changing the source contents.
            this.Body = (string[])contents.Body.Clone();
            this.Author = contents.Author;
            this.Trip = contents.Trip;
            this.Mail = contents.Mail;
            this.Hash = contents.Hash;
            this.BeId = contents.BeId;
            this.Time = contents.Time;
        }


        /// <summary>
        /// Equality and hashing throw NotSupportedException, so a Message cannot be compared or
        /// used as a dictionary or set key.
        /// </summary>
        public override bool Equals(object obj)
        {
            throw new NotSupportedException();
        }

        public override int GetHashCode()
        {
            throw new NotSupportedException();
        }
    }
}
