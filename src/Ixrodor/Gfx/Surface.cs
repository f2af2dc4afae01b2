/*
 * Base for backend surfaces bound to one canvas. Backends create contexts, pens, brushes and
 * textures, while this class adds Color-based overloads, a per-color cache of shared pens and
 * brushes, and a lazily built SurfaceToolkit. Disposal disposes every cached pen and brush,
 * empties both caches, and disposes the toolkit if one was made. The derived surfaces here call it
 * after releasing their own objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Ixrodor.Gfx
{
    public abstract class Surface : DisposableImpl
    {
        readonly Canvas canvas;
        protected Surface(Canvas canvas)
        {
            this.canvas = canvas;
        }

        /// <summary>
        /// Keyed by Color, and Color equality also compares how a color was named, so Color.Red and
        /// an equal FromArgb value get separate entries. Objects in these caches belong to the
        /// surface, which disposes them.
        /// </summary>
        readonly Dictionary<Color, Brush> sharedBrushes = new Dictionary<Color, Brush>();
        readonly Dictionary<Color, Pen> sharedPens = new Dictionary<Color, Pen>();

        protected override void DisposeImpl()
        {
            foreach (var p in sharedPens.Values)
            {
                p.Dispose();
            }
            sharedPens.Clear();
            foreach (var b in sharedBrushes.Values)
            {
                b.Dispose();
            }
            sharedBrushes.Clear();
            Utility.DisposeIfNotNull(toolkit);
        }

        public Canvas Canvas { get { return canvas; } }

        public abstract Context BeginDraw();
        public abstract Pen CreatePen(float a, float r, float g, float b, float width);
        public abstract Brush CreateBrush(float a, float r, float g, float b);
        public abstract Texture CreateTexture(Canvas original);
        public abstract Texture CreateTexture(Bitmap original);
        public Texture CreateTexture(int width, int height)
        {
            // The blank bitmap is disposed as soon as CreateTexture returns, so the backend must
            // not keep a reference to it; GdiSurface clones it.
            using (var blank = new Bitmap(width, height))
            {
                return CreateTexture(blank);
            }
        }

        SurfaceToolkit toolkit;
        public SurfaceToolkit Toolkit
        {
            get
            {
                if(toolkit == null){
                    // Once built, the toolkit is returned even after disposal; only a first
                    // request made after disposal throws.
                    if (Disposed)
                        throw new ObjectDisposedException("Surface Toolkit is required after disposed.");
                    toolkit = new SurfaceToolkit(this);
                }
                return toolkit;
            }
        }
        public Pen CreatePen(Color c, float width)
        {
            // Bytes become fractions from 0 to 1, so an alpha of 255 gives 1.0 and 51 gives 0.2.
            return CreatePen((float)c.A / 255, (float)c.R / 255, (float)c.G / 255, (float)c.B / 255, width);
        }
        public Brush CreateBrush(Color c)
        {
            return CreateBrush((float)c.A / 255, (float)c.R / 255, (float)c.G / 255, (float)c.B / 255);
        }
        public Pen CreateSharedPen(Color c)
        {
            Pen result;
            if (sharedPens.TryGetValue(c, out result))
            {
                return result;
            }
            // A shared pen always has width 1. The first request for a color creates and caches
            // it, and later requests return the same instance.
            return sharedPens[c] = CreatePen(c, 1);
        }
        public Brush CreateSharedBrush(Color c)
        {
            Brush result;
            if (sharedBrushes.TryGetValue(c, out result))
            {
                return result;
            }
            return sharedBrushes[c] = CreateBrush(c);
        }
    }
}
