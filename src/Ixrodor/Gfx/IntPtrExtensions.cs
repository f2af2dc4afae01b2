/*
 * Adds a byte offset to a pointer using 64-bit arithmetic.
 */
using System;

namespace Ixrodor.Gfx
{
    public static class IntPtrExtensions
    {
        public static IntPtr Offset(this System.IntPtr self, int offset)
        {
            return new System.IntPtr(self.ToInt64() + offset);
        }
    }
}
