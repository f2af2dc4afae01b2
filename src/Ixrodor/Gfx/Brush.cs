/*
 * Abstract disposable brush whose backend supplies the native brush object that drawing calls cast
 * to.
 */
namespace Ixrodor.Gfx
{
    public abstract class Brush : DisposableImpl
    {
        internal abstract object NativeObject { get; }
    }
}
