// Renders a few BBS comments into comments.png as a comment viewer would: the comments are
// drawn with edged text into a grid bitmap, and their 2ch-style links ("ttp://") found.
using System;
using System.Drawing;
using System.Linq;
using Ixrodor;
using Ixrodor.Gfx;
using Ixrodor.Gfx.Gdi;
using Ixrodor.Visualite;

/// <summary>
/// Main takes the comments from the command line, or three samples when none are given, and draws
/// them into a bitmap leased from the cache that is 480 pixels wide and one lineHeight row tall per
/// comment. That bitmap is copied into a System.Drawing image and saved as PNG. Each comment is
/// then printed with the links found in it, after a scheme is supplied for each link. The using
/// chain disposes everything in reverse order when Main ends.
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        var comments = args.Length > 0 ? args : new[] { "Look: ttp://example.com/news/1", "Hello from Ixrodor", "ttps://example.org/a and ttp://example.net/b" };
        const int lineHeight = 28;

        using (var device = new GdiDevice())
        using (var palette = device.CreateCanvas(1, 1))
        using (var surface = palette.CreateSurface())
        using (var font = device.CreateTextFormat("DejaVu Sans", FontWeight.Normal, 14))
        using (var cache = new GridBitmapCache(device, 64, 64, 256, 256))
        using (var grid = cache.LeaseBitmap(480, lineHeight * comments.Length))
        using (var image = new Bitmap(grid.Width, grid.Height))
        {
            grid.Draw(g =>
            {
                g.Clear(1, 0.1f, 0.1f, 0.2f);
                for (var i = 0; i < comments.Length; i++)
                {
                    // Row i's text starts 4 pixels below the top of its row, so with three
                    // comments (84 pixels tall) the third one (i = 2) is drawn at y = 4 + 28 * 2 =
                    // 60.
                    g.DrawEdgedText(comments[i], font, surface.Toolkit.WhiteBrush, surface.Toolkit.BlueBrush, 8, 4 + lineHeight * i);
                }
            });
            using (var g = Graphics.FromImage(image))
            {
                g.DrawImage(grid, null);
            }
            image.Save("comments.png");

            for (var i = 0; i < comments.Length; i++)
            {
                var urls = NetUtility.FindUrl(comments[i]).Select(NetUtility.SupplyUrlScheme);
                Console.WriteLine("{0}: {1} => links: {2}", i + 1, comments[i], string.Join(" ", urls));
            }
            Console.WriteLine("Wrote comments.png ({0}x{1})", image.Width, image.Height);
        }
    }
}
