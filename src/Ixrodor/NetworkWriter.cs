/*
 * StreamWriter that encodes as Shift_JIS by default; the WriteLine override just forwards to the
 * base class.
 */
using System.IO;
using System.Text;

namespace Ixrodor
{
    public sealed class NetworkWriter : StreamWriter
    {
        private static readonly Encoding Encoding = Encoding.GetEncoding("Shift_JIS");

        public NetworkWriter(Stream stream)
            : this(stream, Encoding)
        {
        }

        public NetworkWriter(Stream stream, Encoding encoding)
            : base(stream, encoding)
        {
        }

        public override void WriteLine(string line)
        {
            base.WriteLine(line);
        }
    }
}
