/*
 * Abstract factory for canvases and text formats. It also owns a lazily built DeviceToolkit and
 * disposes that toolkit, if one was made, along with itself.
 */
using System;
using System.Drawing;

namespace Ixrodor.Gfx
{
    public abstract class Device : DisposableImpl
    {
        DeviceToolkit toolkit;

        protected override void DisposeImpl()
        {
            Utility.DisposeIfNotNull(toolkit);
        }

        public abstract Canvas CreateCanvas(int width, int height);
        public abstract Canvas CreateCanvas(Image image);
        public abstract TextFormat CreateTextFormat(string familyName, FontWeight weight, float sizeInPoints);
        public DeviceToolkit Toolkit
        {
            get
            {
                // The toolkit is built on first request. Once built it is returned even after
                // disposal, but a first request made after disposal throws.
                if(toolkit == null){
                    if (Disposed)
                        throw new ObjectDisposedException("Device Toolkit is required after disposed.");
                    toolkit = new DeviceToolkit(this);
                }
                return toolkit;
            }
        }
    }
}
