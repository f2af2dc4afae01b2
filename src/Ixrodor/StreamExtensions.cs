/*
 * Moves a stream forward by a byte count, seeking when it can and otherwise reading into a shared
 * scratch buffer whose contents are thrown away.
 */
using System;
using System.IO;

namespace Ixrodor
{
    public static class StreamExtensions
    {
        private static readonly byte[] dumbuf = new byte[2048];

        public static void Skip(this Stream self, long size)
        {
            if (self.CanSeek)
            {
                self.Seek(size, SeekOrigin.Current);
                return;
            }
            while (size > 0)
            {
                var len = self.Read(dumbuf, 0, (int)Math.Min(size, dumbuf.Length));
                // Stops early at end of stream, so fewer bytes than requested may be skipped.
                if (len <= 0)
                    break;
                size -= len;
            }
        }
    }
}
