/*
 * StreamReader that decodes Shift_JIS unless another encoding is given; the Dispose, Close and
 * ReadLine overrides only call the base class, so it behaves like a plain StreamReader.
 */
using System.IO;
using System.Text;

namespace Ixrodor
{
    public sealed class NetworkReader : StreamReader
    {
        private static readonly Encoding Encoding = Encoding.GetEncoding("Shift_JIS");

        public NetworkReader(Stream stream)
            : this(stream, Encoding)
        {
        }

        public NetworkReader(Stream stream, Encoding encoding)
            : base(stream, encoding)
        {
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        public override void Close()
        {
            base.Close();
        }

        public override string ReadLine()
        {
            return base.ReadLine();
        }
    }
}
