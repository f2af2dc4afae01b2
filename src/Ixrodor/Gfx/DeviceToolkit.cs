namespace Ixrodor.Gfx
{
    public sealed class DeviceToolkit : DisposableImpl
    {
        public readonly TextFormat MessageFont;
        public DeviceToolkit(Device device)
        {
            var familyName = "ＭＳ Ｐゴシック";
            var fontWeight = FontWeight.Normal;
            this.MessageFont = device.CreateTextFormat(familyName, fontWeight, 16.0f);
        }
        protected override void DisposeImpl()
        {
            this.MessageFont.Dispose();
        }
    }
}
