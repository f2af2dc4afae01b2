/*
 * Declares the peer handlers, the session view handed to them, and the framing used on every peer
 * link. WriteFrame builds a whole frame in memory before writing it to the stream, and ReadFrame
 * reads one back.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Ixrodor.Providers.P2P
{
    public delegate void SessionHandler(ISession session);
    public delegate bool DirectiveHandler(ISession session, string command, string[] args);
    public delegate void PeerCommentHandler(object source, ArticleKey articleKey, Comment comment);

    public interface ISession
    {
        void SendAsync(string command, params string[] args);
        IPEndPoint RemoteEndPoint { get; }
        Guid PeerId { get; }
        Version ProgramVersion { get; }
        int ProtocolVersion { get; }
    }

    public static class Protocol
    {
        /// <summary>
        /// Sent as the first HELLO argument; the receiving side stores it as the session's
        /// ProtocolVersion.
        /// </summary>
        public const int Version = 1;
        public const int VersionToQuery = 1;
        /// <summary>
        /// 1 &lt;&lt; 20 = 1,048,576. It bounds both the number of strings in a frame and the byte
        /// length of each string.
        /// </summary>
        const int MaxLength = 1 << 20;

        // A frame: the count of its strings, then each one's UTF-8 length (-1 for null) and bytes; integers in network order.
        internal static void WriteFrame(Stream stream, string[] items)
        {
            // For example, ["HELLO", null] is written as count 2, then length 5 and the five
            // bytes, then -1.
            using (var ms = new MemoryStream())
            {
                ms.WriteIntAsNetworkOrder(items.Length);
                foreach (var item in items)
                {
                    var bytes = item == null ? null : Encoding.UTF8.GetBytes(item);
                    ms.WriteIntAsNetworkOrder(bytes == null ? -1 : bytes.Length);
                    if (bytes != null) ms.WriteBytes(bytes);
                }
                ms.WriteTo(stream);
            }
        }

        // null at the end of the stream, where ReadIntAsNetworkOrder gives 0; a count or length past MaxLength is refused
        internal static string[] ReadFrame(Stream stream)
        {
            var count = stream.ReadIntAsNetworkOrder();
            // A count of zero or less also reads as the end of the stream, so an empty array
            // written by WriteFrame would end the reader.
            if (count <= 0) return (null);
            if (count > MaxLength) throw new InvalidDataException();

            var items = new string[count];
            for (var i = 0; i < count; i++)
            {
                var length = stream.ReadIntAsNetworkOrder();
                if (length > MaxLength) throw new InvalidDataException();
                // A negative length leaves the item null, which mirrors how WriteFrame writes
                // null.
                if (length >= 0) items[i] = Encoding.UTF8.GetString(stream.ReadBytes(length));
            }
            return (items);
        }
    }
}
