namespace App.FieldReset
{
    // Width split for the paged preview window.
    internal static class PageLayoutCalculator
    {
        // Width of the page-navigation strip as a share of the card: enough for the arrows,
        // never a large slice of the page the user came to read.
        private const double NavShare = 0.24;

        // The page is never narrower than this.
        private const int MinPage = 1;

        internal sealed class PageLayout
        {
            // Breathing room kept clear around the page.
            internal int Margin;

            // Gap between the page and each of its neighbours.
            internal int Gap;

            // Width of each page-navigation arrow.
            internal int Nav;

            internal int Left;
            internal int Page;
            internal int Preview;
        }

        // Shares out the width: a margin, the arrow and a gap on the left, the optional preview
        // with its gap and a right margin, and the page keeps whatever is left. Every gap scales
        // with the scale factor.
        internal static PageLayout CalculateLayout(int width, double scale, int previewWidth, bool showPreview)
        {
            // Margin rounds up, so any positive scale gives at least one pixel. Scale 1.5 gives
            // ceil(18) = 18.
            int margin = (int)System.Math.Ceiling(12d * scale);
            int gap = margin;

            // The arrow is 235 scaled, capped at the NavShare slice of the width and never below
            // 1. At width 800 and scale 1 the cap is 192.
            int nav = System.Math.Max(1, System.Math.Min((int)System.Math.Ceiling(235d * scale), (int)(width * NavShare)));

            // The preview is capped at 31% of the width. When hidden it is 0, and its gap is
            // dropped below too.
            int preview = showPreview ? System.Math.Max(1, System.Math.Min(previewWidth, (int)(width * 0.31))) : 0;

            int left = margin + nav + gap;   // left margin + arrow + the gap that follows it
            // At width 1000, scale 1, preview 200 shown: left 259, page 1000-259-12-212 = 517. The
            // MinPage floor means the parts can add up to more than the width.
            int page = System.Math.Max(MinPage, width - left - margin - (showPreview ? preview + gap : 0));   // + page + right margin (+ gap + preview)

            return new PageLayout { Margin = margin, Gap = gap, Nav = nav, Left = left, Preview = preview, Page = page };
        }
    }
}
