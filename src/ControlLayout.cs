using System;

namespace Garsania.Setup
{
    /// <summary>
    /// The arithmetic of the control window's layout (button rows, the card, the banner band), pure so a test can hold every
    /// button area inside the window for every size.
    /// </summary>
    public static class ControlLayout
    {
        /// <summary>Buttons laid out from a right edge: widths[0] is the rightmost button; returns each button's left, with an equal gap between neighbours.</summary>
        public static int[] RightToLeft(int rightEdge, int gap, params int[] widths)
        {
            // Each button's left edge; for right edge 500, gap 8 and widths
            // 100, 80 the result is 400, 312.
            var lefts = new int[widths.Length];
            var right = rightEdge;
            for (var i = 0; i < widths.Length; i++)
            {
                right -= widths[i];
                lefts[i] = right;
                right -= gap;
            }
            return lefts;
        }

        /// <summary>Buttons laid out from a left edge, with the same equal gap between neighbours.</summary>
        public static int[] LeftToRight(int leftEdge, int gap, params int[] widths)
        {
            var lefts = new int[widths.Length];
            var left = leftEdge;
            for (var i = 0; i < widths.Length; i++)
            {
                lefts[i] = left;
                left += widths[i] + gap;
            }
            return lefts;
        }

        /// <summary>A card's height around its content rows: top pad, the rows, the gaps between them, bottom pad, floored at min.</summary>
        public static int CardHeight(int padTop, int padBottom, int gap, int min, params int[] rows)
        {
            var h = padTop;
            // The gap is added only between rows; for pad 10, 10, gap 4 and rows 20, 30 the height
            // is 10+20+4+30+10 = 74.
            for (var i = 0; i < rows.Length; i++) h += rows[i] + (i > 0 ? gap : 0);
            return Math.Max(min, h + padBottom);
        }

        /// <summary>The banner band's geometry: the heights and tops of its title, note, button and link.</summary>
        public static BannerGeometry Banner(int gap, int pad, int minHeight, int maxHeight,
            int titleLine, int noteLine, int noteMeasured, bool hasNote, int buttonHeight, int linkHeight)
        {
            var g = new BannerGeometry();
            var tH = Math.Max(1, titleLine);
            // A note is at least one line tall and at most two lines plus one pixel; for a
            // 15-pixel line, a 50-pixel measure gives 31.
            var sH = hasNote ? Math.Max(Math.Max(1, noteLine), Math.Min(noteMeasured, 2 * Math.Max(1, noteLine) + 1)) : 0;
            // The band is at least tall enough for the button plus a pad above and below.
            var minH = Math.Max(minHeight, buttonHeight > 0 ? buttonHeight + 2 * pad : 0);
            // The height is capped at maxHeight, but never below minH even when maxHeight is
            // smaller.
            g.Height = Math.Min(Math.Max(minH, hasNote ? CardHeight(pad, pad, pad / 3, minH, tH, sH) : CardHeight(pad, pad, 0, minH, tH)), Math.Max(minH, maxHeight));
            g.TitleHeight = tH;
            g.SubHeight = sH;
            if (hasNote)
            {
                g.TitleTop = pad;
                g.SubTop = pad + tH + pad / 3;
            }
            else
            {
                // A title alone is centred vertically; with a note both are stacked from the top
                // pad.
                g.TitleTop = CenterTop(0, g.Height, tH);
            }
            g.ButtonTop = CenterTop(0, g.Height, buttonHeight);
            g.LinkTop = CenterTop(0, g.Height, linkHeight);
            g.NextCardOffset = g.Height + gap;
            return g;
        }

        /// <summary>Top of a block h tall, centred in a row rowTop rowH tall.</summary>
        public static int CenterTop(int rowTop, int rowH, int h)
        {
            // Integer division rounds the top down, so an odd spare pixel goes below the block.
            return rowTop + (rowH - h) / 2;
        }


        public sealed class BannerGeometry
        {
            public int Height;
            public int TitleTop;
            public int TitleHeight;
            public int SubTop;
            public int SubHeight;
            public int ButtonTop;
            public int LinkTop;
            public int NextCardOffset;
        }
    }
}
