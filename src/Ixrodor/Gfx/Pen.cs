/*
 * Abstract disposable pen exposing its stroke width and a backend-specific native object.
 */
using System;

namespace Ixrodor.Gfx
{
    public abstract class Pen : DisposableImpl
    {
        internal abstract Object NativeObject { get; }
        public abstract float Width { get; }
    }
}
