/*
 * Abstract font description with family, point size, line height and weight. The one-argument
 * MeasureText measures without bounds by passing float.MaxValue as both width and height.
 */
using System.Drawing;

namespace Ixrodor.Gfx
{
    public abstract class TextFormat : DisposableImpl
    {
        internal abstract object NativeObject { get; }
        public abstract string FamilyName { get; }
        public abstract float SizeInPoints { get; }
        public abstract float Height { get; }
        public abstract FontWeight Weight { get; }
        public abstract SizeF MeasureText(string text, float maxWidth, float maxHeight);
        public SizeF MeasureText(string text)
        {
            return MeasureText(text, float.MaxValue, float.MaxValue);
        }
    }
}
