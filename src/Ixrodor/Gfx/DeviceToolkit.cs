/*
 * Builds one shared 16-point, normal-weight message font from the device using a fixed family
 * name, and disposes that font with itself.
 */
namespace Ixrodor.Gfx
{
    public sealed class DeviceToolkit : DisposableImpl
    {
        public readonly TextFormat MessageFont;
        public DeviceToolkit(Device device)
        {
            var familyName = "ＭＳ Ｐゴシック";
            this.MessageFont = device.CreateTextFormat(familyName, FontWeight.Normal, 16.0f);
        }
        protected override void DisposeImpl()
        {
            this.MessageFont.Dispose();
        }
    }
}
