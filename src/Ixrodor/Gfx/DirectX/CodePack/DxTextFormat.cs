/*
 * DirectWrite text format that keeps the family name, point size and weight it was created with.
 * It reports a line height from the format's line-spacing setting and measures strings by building
 * a temporary text layout with the stored factory. Disposing it disposes only the native format.
 */
using System;
using System.Drawing;
using DW = Microsoft.WindowsAPICodePack.DirectX.DirectWrite;
using Microsoft.WindowsAPICodePack.DirectX.DirectWrite;

namespace Ixrodor.Gfx.DirectX.CodePack
{
    internal sealed class DxTextFormat : TextFormat
    {
        readonly DWriteFactory factory;
        readonly DW.TextFormat format;
        readonly string familyName;
        readonly float sizeInPoint;
        readonly FontWeight weight;
        public DxTextFormat(DWriteFactory factory, DW.TextFormat format, string familyName, float sizeInPoint, FontWeight weight)
        {
            this.factory = factory;
            this.format = format;
            this.familyName = familyName;
            this.sizeInPoint = sizeInPoint;
            this.weight = weight;
        }
        protected override void DisposeImpl()
        {
            this.format.Dispose();
        }
        internal override object NativeObject
        {
            get { return this.format; }
        }
        public override string FamilyName
        {
            get { return this.familyName; }
        }
        public override float SizeInPoints
        {
            get { return sizeInPoint; }
        }
        public override float Height
        {
            get {
                // Default spacing reports the font size, uniform spacing reports the configured
                // line height, and any other spacing method throws NotSupportedException.
                switch (this.format.LineSpacing.LineSpacingMethod)
                {
                    case LineSpacingMethod.Default:
                        return format.FontSize;
                    case LineSpacingMethod.Uniform:
                        return format.LineSpacing.Height;
                    default:
                        throw new NotSupportedException();
                }
            }
        }
        public override FontWeight Weight
        {
            get { return weight; }
        }
        public override SizeF MeasureText(string text, float maxWidth, float maxHeight)
        {
            // The layout is bounded by maxWidth and maxHeight and disposed right after its metrics
            // are read. TextFormat.MeasureText(text) passes float.MaxValue for both bounds, so
            // nothing wraps for width.
            using (var layout = factory.CreateTextLayout(text, format, maxWidth, maxHeight))
            {
                var met = layout.Metrics;
                return new SizeF(met.Width, met.Height);
            }
        }
    }
}
