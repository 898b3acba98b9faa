/*
 * Produces frozen square bitmaps for ribbon icons from vector path data, in one of two styles
 * chosen by the caller. Render fills one geometry taken from Arts, and Line draws several parts
 * from LineArts, some stroked and some filled. Both work in a 24-unit design grid that is scaled
 * to the requested pixel size. Both pick their colours from the dark flag at call time, so the
 * same id gives a different image per theme. Arts paths are parsed once, during static
 * initialisation; line paths are parsed lazily into lineCache the first time an id is requested.
 * Logo exposes one combined geometry for callers that draw it themselves.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

// Builds the per-theme tab-icon ribbon images at runtime, so the colour can
// track the user's selected theme: #0B5E42 on the light theme, #2EFFB8 on
// the dark theme.
//
// Two editions:
//   1. Arts: SVG path source, only recoloured, via Svg + Render. Glyphs
//      authored in a larger grid are scaled (K) and placed (At) into the
//      24 grid.
//   2. LineArts: 24px-grid marks; each part is stroked with round caps and
//      round joins, or filled, in the line or the accent colour, via Line.
namespace Elvabex.Plugin;

/// <summary>
/// Holds only static data and methods. Arts and Logo geometry is parsed and frozen when the type
/// first initialises, so a malformed path string in either one surfaces as a
/// TypeInitializationException on first use of any member. LineArts strings, by contrast, fail only
/// when Line asks for their id.
/// </summary>
internal static class Icons
{
    /// <summary>
    /// Worked through: a 512-unit extent times 0.0390625 is exactly 20, and with the default 2-unit
    /// offset the glyph spans 2 to 22 in the 24 grid, leaving a 2-unit margin on each side. The
    /// factor is 5/128, so the scaling is exact in binary.
    /// </summary>
    private const double FontAwesome = 0.0390625; // 512-unit glyphs scaled to 20 units

    /// <summary>
    /// Each string becomes one child of the Logo group. They are not in Arts, so neither Render nor
    /// Line draws them, and they keep their own large coordinates with no scaling into the 24 grid.
    /// </summary>
    private static readonly string[] LogoPaths =
    {
        "M1579.53,1991.23c-.72-8.43-4.21-14.86-8.64-21.59-32.64-51.67-129.27-205.27-179.1-284.15-9.01-14.32-19.68-31.25-29.41-46.83-6.75-11.8-19.35-27.02-19.56-39.91.17-9.17,11.86-14.34,21.14-18.65,17.18-7.92,33.89-16.88,49.67-27.37,119.66-76.73,143.73-213.2,144.59-346.21.01-43.14-.91-86.33-6.78-129.12-12.84-97.65-54.04-198.49-144.17-247.45-62.06-34.5-132.86-51.4-203.5-54.98-144.56-3.13-272.91-.37-438.75-1.39-89.56.03-224.08-.49-325.83.28-16.28,1.71-31.710,11.58-40.17,25.77-8.09,13.88-9.15,31.22-9.59,47.29-.49,25.48-.48,50.9-.4,76.42.62,23.95-.75,48.81,4.05,72.45,3.56,20.1,20.45,38.01,38.55,41.49,171.21,1.88,586.94.18,691.37.51,21.93.01,51.06.04,73.95,3.77,16.93,2.66,33.64,6.78,48.13,15.8,41.93,26.71,42.48,94.78,43.59,141.21-.9,53.6-2.42,124.26-53.26,156.19-18.93,12.16-41.28,18.07-63.44,20.73-141.42,7.59-589.29.92-738.41,3.92-14.97,1.88-32.09,15.51-38.22,30.52-4.83,11.6-5.12,22.13-5.52,36.24-.19,14.62-.07,31.09-.13,45.06-.35,35.27-.41,70.83-.16,106-.47,84.12-.86,189.56-.3,277.48.02,19.54.37,38.24.13,58.09.23,31.27-4.94,75.97,29.3,91.05h.02s.02-.01.02-.01l.13.06c8.63,3.51,16.25,3.22,27.71,3.4,44.33.31,111.25.31,146.2.63,11.75-.04,23.08.49,34.22-3.65,15.82-5.9,29.48-21.03,31.92-38.06,1.76-93.27.25-272.56.66-335.29-.12-5.76.13-13.76,3.21-17.91,2.98-4.24,10.12-4.94,15.91-4.99,66.02.52,306.73-1.53,364.6.39,4.1,1.1,7.45,7.4,9.95,11.22,3.48,5.58,8.48,13.73,14.6,23.6,47.07,76.17,88.35,143.38,129.91,210,14.81,23.72,30.07,48.53,44.71,71.17,14.48,21.73,28.18,47.13,48.96,62.81,20.48,15.98,47.73,20.59,72.35,20.25,45.2.04,120.54-.46,174.1-.48,9.96-.08,17.36.19,23.74-1.9,13.62-4.07,18.78-21.36,17.95-33.89ZM1513.38,2000.17c-11.14.01-24.94.03-39.73.06-42.58-.23-80.93.51-111.92.1-11.34-.09-21.51-.73-32.52-4.62-39.4-14.04-55.09-56.21-77.54-88.82-65.69-105.1-132.85-212.24-181.8-290.83-4.61-6.31-8.55-15.55-17.13-16.24-63.7-.3-332.09-.57-399.41-.08-7.2.73-13.83,5.81-17.78,12.29l.03.03h-.02l-.06.09c-8.47,69.7.1,290.39-2.94,362.17.08,7.46-2.14,14.52-8.02,19.3-10.57,8.09-22.34,6.08-36.56,6.49-13.92.07-27.47-.1-44.19,0-27.72.07-57.96-.06-84.99.02-20.74,1.14-38.95-1.48-41.77-25.92-2.01-48.03-.03-105.87-.71-152.77-.23-56.3.26-315.9-.06-384.52-.38-7.59,1.79-14.93,6.16-21.19,4.85-6.79,9.2-10.29,16.15-9.86,88.21-.42,609.66.68,699.83-.68,30.48-.99,61.05-4.17,89.25-15.78,70.73-26.05,87.15-106.19,87.33-173.81.95-36.84.14-74.15-9.11-110.01-23.09-104.76-128.86-93.87-212.72-95-71.66.17-494.68-.14-637.46.1-9.04-.41-15.09,1.54-22.63-3.56-24.69-15.59-15.53-57.44-17.37-83.53.91-31.92-2.63-62.09,2.03-93.35,3.83-14.7,9.37-27.73,24.07-28.6,159.98-.35,568.14.38,632.55-.03,45.57.56,99.24-.73,144.29,1.59,121.04,9.33,247.94,61.22,285.83,187.1,23.08,66.73,26.84,138.37,27.06,208.29-.32,59.53-4.04,119.67-20.76,177.1-21.13,81.62-81.63,148.65-159.46,179.95-12.89,5.92-28.61,10.06-40.29,17.62-21.85,12.83,5.59,40.18,13.37,55.71,14.7,23.47,28.01,44.71,43.12,68.41,55.97,88.98,121.63,189.69,179.69,285.01,7.95,21.11-18.75,17.48-33.8,17.76Z",
        "M1513.38,2000.17c-11.14.01-24.94.03-39.73.06-42.58-.23-80.93.51-111.92.1-11.34-.09-21.51-.73-32.52-4.62-39.4-14.04-55.09-56.21-77.54-88.82-65.69-105.1-132.85-212.24-181.8-290.83-4.61-6.31-8.55-15.55-17.13-16.24-63.7-.3-332.09-.57-399.41-.08-7.2.73-13.83,5.81-17.78,12.29l.03.03h-.02l-.06.09c-8.47,69.7.1,290.39-2.94,362.17.08,7.46-2.14,14.52-8.02,19.3-10.57,8.09-22.34,6.08-36.56,6.49-13.92.07-27.47-.1-44.19,0-27.72.07-57.96-.06-84.99.02-20.74,1.14-38.95-1.48-41.77-25.92-2.01-48.03-.03-105.87-.71-152.77-.23-56.3.26-315.9-.06-384.52-.38-7.59,1.79-14.93,6.16-21.19,4.85-6.79,9.2-10.29,16.15-9.86,88.21-.42,609.66.68,699.83-.68,30.48-.99,61.05-4.17,89.25-15.78,70.73-26.05,87.15-106.19,87.33-173.81.95-36.84.14-74.15-9.11-110.01-23.09-104.76-128.86-93.87-212.72-95-71.66.17-494.68-.14-637.46.1-9.04-.41-15.09,1.54-22.63-3.56-24.69-15.59-15.53-57.44-17.37-83.53.91-31.92-2.63-62.09,2.03-93.35,3.83-14.7,9.37-27.73,24.07-28.6,159.98-.35,568.14.38,632.55-.03,45.57.56,99.24-.73,144.29,1.59,121.04,9.33,247.94,61.22,285.83,187.1,23.08,66.73,26.84,138.37,27.06,208.29-.32,59.53-4.04,119.67-20.76,177.1-21.13,81.62-81.63,148.65-159.46,179.95-12.89,5.92-28.61,10.06-40.29,17.62-21.85,12.83,5.59,40.18,13.37,55.71,14.7,23.47,28.01,44.71,43.12,68.41,55.97,88.98,121.63,189.69,179.69,285.01,7.95,21.11-18.75,17.48-33.8,17.76Z",
        "M2154.68,830.51c-12.51-50.52-61.34-58.44-40.88-81.84,26.17-24.42,37.8-50.69,40.78-86.26,7.85-66.22-11.52-141.81-80.96-164.87h0s-.2-.07-.2-.07c-56.39-19.97-127.03-10.45-183.78-12.97-58.36-.09-124.4-.45-182.31-.09-47.57.11-34.49,31.28-36.32,65.74,1.19,15.07-3.52,43.35,13.66,45.84,52.23.99,216.21-.11,292.55.23,9.5-.09,19.09.79,28.12,4.15,18.59,5.54,29.83,24.94,30.74,43.93,1.63,20.37-.72,43.99-16.5,57.61-25.36,19.28-60.31,12.8-90.18,14.22-33-.21-61.02-.4-94.4-.57-20.79-.11-42.02-.23-62.75-.35-29.36.03-60.38-5.53-61.61,32.22-.11,21.52-6.97,63.39,18.33,70.55,83.61,3.42,211.43-3.86,273.72,2.59,36.28,7.59,43.27,50.88,36.52,82.61-5.14,30.58-32.64,40.62-59.64,40.4-61.92.97-231.19-1.7-302.94.97-21.77,9.05-14.93,41.26-16.23,61.67-1.85,42.96,9.22,53.55,51.23,51.44,44.99-.16,186.47-.27,258.65-.5,74.1,2.17,159.48-10.72,182.83-90.57,13.25-43.4,13.34-93.1,1.57-136.09ZM2133.58,965.31c-32.15,86.75-142.07,71.86-216.64,72.87-62.79.12-174.41-.25-223.18-.02-6.26.03-11.63-.45-12.54-8.03-1.69-14.05-.63-29.8-.96-44.01.35-9.93-2.05-25.75,11.41-23.21,61.53-1.57,245.54,2.91,310.11-1.9,12.41-1.95,27.42-6.45,37.35-15.53l.03-.04h.02l.09-.08c31.13-29.36,30.01-109.24-7.86-133.04-22.37-15.5-50.59-11.38-78.67-12.42-30.51-.35-59.55-.82-89.78-.99-31.3-.11-62.77-.11-94.14.46-39,2.88-40.97-8.73-40.11-44.63.04-11.2.41-22.07,14.48-20.47,51.77-.04,133.56-.02,175.53,0,36.94-1.45,81.48,5.89,113.63-17.16,27.03-24.13,28.31-70.41,16.09-103.06-15.64-39.01-63.38-37.36-98.81-37.49-69.35-.37-139.2.26-213.14.17-14.26.02-25.98.1-33.37.02-10.34,1.12-11.93-6.59-11.96-15.24-.17-15.86-.57-33.12.47-48.65-.03-5.9,3.43-9.37,9.11-8.87,7.83-.09,21.84-.04,39.72-.09,103.28,2.18,224-5.11,292.64,2.84,37.45,6.39,77.8,25.63,92.57,62.91,14.13,35.59,13.69,77.32,6.08,114.07-4.3,23.98-19.36,43.53-40.22,55.45-25.04,15-31.79,26.55-1.07,41.03,65.11,30.67,60.33,126.42,43.11,185.13Z",
        "M2133.58,965.31c-32.15,86.75-142.07,71.86-216.64,72.87-62.79.12-174.41-.25-223.18-.02-6.26.03-11.63-.45-12.54-8.03-1.69-14.05-.63-29.8-.96-44.01.35-9.93-2.05-25.75,11.41-23.21,61.53-1.57,245.54,2.91,310.11-1.9,12.41-1.95,27.42-6.45,37.35-15.53.02-.01.03-.02.06-.04l.09-.08c31.13-29.36,30.01-109.24-7.86-133.04-22.37-15.5-50.59-11.38-78.67-12.42-30.51-.35-59.55-.82-89.78-.99-31.3-.11-62.77-.11-94.14.46-39,2.88-40.97-8.73-40.11-44.63.04-11.2.41-22.07,14.48-20.47,51.77-.04,133.56-.02,175.53,0,36.94-1.45,81.48,5.89,113.63-17.16,27.03-24.13,28.31-70.41,16.09-103.06-15.64-39.01-63.38-37.36-98.81-37.49-69.35-.37-139.2.26-213.14.17-14.26.02-25.98.1-33.37.02-10.34,1.12-11.93-6.59-11.96-15.24-.17-15.86-.57-33.12.47-48.65-.03-5.9,3.43-9.37,9.11-8.87,7.83-.09,21.84-.04,39.72-.09,103.28,2.18,224-5.11,292.64,2.84,37.45,6.39,77.8,25.63,92.57,62.91,14.13,35.59,13.69,77.32,6.08,114.07-4.3,23.98-19.36,43.53-40.22,55.45-25.04,15-31.79,26.55-1.07,41.03,65.11,30.67,60.33,126.42,43.11,185.13Z",
    };

    /// <summary>
    /// Feeds only the "site" entry of Arts, where both strings join one group, are scaled by that
    /// entry's own factor and are placed at the default offset of 2, 2.
    /// </summary>
    private static readonly string[] SitePaths =
    {
        "M556.92,388.73c-39.7,77.36-93.02,143.24-150.72,205.51-21.01,22.68-41.22,43.27-66.37,63.97-87.46-77.58-220.27-221.3-242.85-336.44-8.67-44.21.03-88.63,13.25-130.5,30.2,98.98,110.54,171.57,211.72,187.52,42.74,6.74,83.56-11.16,108.28-42.86,27.2-34.88,31.37-78.7,12.14-122.12,64.84,35.36,106.55,101.74,114.56,174.92Z",
        "M578.31,335.13c-32.15-101.96-121.12-173.82-226.75-181.88-41.26-2.67-78.03,13.09-101.67,43.53-25.11,32.33-30.71,73.09-15.96,113.57-57.08-38.56-92.21-98.44-100.39-166.79,42.74-74.89,122.69-121.88,208.23-121.46,86.67.42,165.99,45.08,209.63,121.54,30.77,53.92,46.19,130.72,26.91,191.49Z",
    };

    /// <summary>
    /// Static readonly fields initialise in textual order, so this line must stay below LogoPaths.
    /// If it were moved above, Group would receive null and its foreach would throw during type
    /// initialisation.
    /// </summary>
    public static readonly Geometry Logo = Group(LogoPaths);

    /// <summary>
    /// Used only by the "parcels" entry. "plans" passes an identical string inline, so editing this
    /// constant changes the parcels icon alone.
    /// </summary>
    private const string ParcelPath = "M64 0c23.7 0 44.4 12.9 55.4 32l273.1 0c11.1-19.1 31.7-32 55.4-32 35.3 0 64 28.7 64 64 0 34-26.5 61.8-60 63.9l-2.1 2.9-71.5 99.1c3.6 8 5.6 16.9 5.6 26.2s-2 18.2-5.6 26.2l2.2 3.1 69.3 96 2.1 2.9c33.5 2.1 60 29.9 60 63.9 0 35.3-28.7 64-64 64-23.7 0-44.4-12.9-55.4-32l-273.1 0c-11.1 19.1-31.7 32-55.4 32-35.3 0-64-28.7-64-64 0-23.7 12.9-44.4 32-55.4l0-273.1C12.9 108.4 0 87.7 0 64 0 28.7 28.7 0 64 0zM394.2 413.4l-65.5-90.6-2.2-3.1c-2.1 .2-4.3 .3-6.5 .3-35.3 0-64-28.7-64-64s28.7-64 64-64c2.2 0 4.4 .1 6.5 .3l67.7-93.7c-.6-.9-1.1-1.7-1.6-2.6L119.4 96c-5.6 9.7-13.7 17.8-23.4 23.4l0 273.1c9.7 5.6 17.8 13.7 23.4 23.4l273.1 0c.5-.9 1.1-1.8 1.6-2.6z";

    /// <summary>
    /// Parses each string into its own child, so subpaths from different strings combine under the
    /// group's FillRule. An empty array yields an empty group that draws nothing. The result is
    /// frozen and therefore read-only, which is why Svg clones it before changing the fill rule.
    /// </summary>
    private static Geometry Group(string[] paths)
    {
        // Nonzero is what Logo keeps; Svg overrides it on its copy.
        var g = new GeometryGroup { FillRule = FillRule.Nonzero };
        // Each string is parsed separately, so one malformed string aborts the whole group.
        foreach (var p in paths) g.Children.Add(Geometry.Parse(p));
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Per-icon placement record for the filled edition. Its fields are mutable so At can adjust an
    /// instance created by Svg inside the Arts initialiser; Render only reads them.
    /// </summary>
    private sealed class Art
    {
        /// <summary>
        /// Frozen combined geometry, shared by every Render call for this id.
        /// </summary>
        public Geometry G;
        /// <summary>
        /// These defaults give the 2-unit margin that 20-unit glyphs scaled by the FontAwesome
        /// factor need; they take effect only when Offset is true.
        /// </summary>
        public double Tx = 2, Ty = 2; // offset placement in the 24 grid
        /// <summary>
        /// Svg sets it for every entry, but Render reads it only when Offset is true.
        /// </summary>
        public double K;       // scale into the 24 grid (offset-first)
        /// <summary>
        /// Derived from K in Svg by exact comparison with 1, so K must be exactly 1 for the entry
        /// to skip both the offset and the scale.
        /// </summary>
        public bool Offset;    // false: path already in the 24 grid
    }

    /// <summary>
    /// Overwrites the offset on the same instance and returns it, so it can be chained after Svg in
    /// an initialiser. On an art with K equal to 1 the values are stored but ignored, since Offset
    /// is false. To centre a glyph w units wide, use Tx = (24 − w·K) / 2; for example w = 448 with
    /// K = 0.0390625 is 17.5 units wide, giving Tx = 3.25.
    /// </summary>
    private static Art At(this Art a, double x, double y) { a.Tx = x; a.Ty = y; return a; }

    /// <summary>
    /// Builds an Art from one or more path strings, parsed into a single group so they fill as one
    /// shape. evenOdd chooses EvenOdd, where any region enclosed an even number of times stays
    /// empty whatever the winding direction. Otherwise Nonzero is used, where an inner subpath
    /// leaves a hole only if it winds opposite to the outer one.
    /// </summary>
    private static Art Svg(double k, bool evenOdd, params string[] paths)
    {
        // Group returns a frozen geometry, and a frozen Freezable cannot be modified, so an
        // unfrozen copy is taken before the fill rule is set. The cast holds because Group always
        // returns a GeometryGroup.
        var g = (GeometryGroup)Group(paths).CloneCurrentValue();
        g.FillRule = evenOdd ? FillRule.EvenOdd : FillRule.Nonzero;
        // Refrozen so the geometry stored in Arts stays immutable and can be read from any thread.
        g.Freeze();
        // A path already in the 24 grid (k == 1) draws as-is, with no
        // offset or scale.
        return new Art { G = g, K = k, Offset = k != 1 };
    }

    /// <summary>
    /// Draws the filled edition of icon as a px-by-px bitmap. An id missing from Arts throws
    /// KeyNotFoundException from the dictionary lookup rather than returning a blank image as Line
    /// does. px must be positive for the bitmap to be created.
    /// </summary>
    public static BitmapSource Render(string icon, bool dark, int px = 16)
    {
        var art = Arts[icon];
        // Recomputed on every call from the dark flag, so after a theme switch callers only need
        // to request the image again; no colour is cached.
        var fill = Brush(dark ? "#2EFFB8" : "#0B5E42");
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // This is the outermost transform and maps the 24-unit grid to pixels. For px = 32 the
            // factor is 1.333, so grid point 22 lands at pixel 29.33.
            dc.PushTransform(new ScaleTransform(px / 24d, px / 24d));
            // Art already in the 24 grid skips both inner transforms and is drawn with only the
            // pixel scale.
            if (art.Offset)
            {
                // Pushed transforms compose so that the last one pushed acts on the geometry
                // first: a point is scaled by K, then shifted by Tx, Ty in grid units, then scaled
                // to pixels. Tracing 512, 512 with K = 0.0390625 and px = 32 gives 20, 20, then
                // 22, 22, then 29.33, 29.33. Swapping these two pushes would scale the offset too,
                // moving the glyph by Tx·K instead of Tx.
                dc.PushTransform(new TranslateTransform(art.Tx, art.Ty));
                dc.PushTransform(new ScaleTransform(art.K, art.K));
            }
            // Fill only, with no pen, so edges fall exactly on the path outline and need no
            // allowance for stroke width.
            dc.DrawGeometry(fill, null, art.G);
        }
        // At 96 DPI one device-independent unit equals one pixel, so the px / 24 scale above maps
        // the grid onto exactly px pixels. Pbgra32 carries alpha, so every pixel left undrawn
        // stays transparent.
        var bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        // Frozen so the returned image is immutable and usable across threads. Nothing here is
        // cached, so each call builds a new bitmap.
        bmp.Freeze();
        return bmp;
    }

    // An icon id without a line edition renders as a blank image.
    public static BitmapSource Line(string icon, bool dark, int px)
    {
        // Created before the lookup so the miss path can return it untouched: a frozen px-by-px
        // image with no pixel drawn.
        var bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
        if (!LineArts.TryGetValue(icon, out var inks))
        {
            bmp.Freeze();
            return bmp;
        }
        // Parsing happens once per id, on its first Line call. Later calls at any size or theme
        // reuse the frozen geometries, because size and colour are applied only at draw time.
        if (!lineCache.TryGetValue(icon, out var geometries))
        {
            // The array lines up index for index with inks, which the drawing loop relies on to
            // pair each geometry with its Accent and Fill flags. A malformed D throws here before
            // anything is stored, so the next call for that id parses again.
            geometries = new Geometry[inks.Length];
            for (int i = 0; i < inks.Length; i++)
            {
                geometries[i] = Geometry.Parse(inks[i].D);
                // Frozen so the cached geometry shared by later calls cannot change.
                geometries[i].Freeze();
            }
            lineCache[icon] = geometries;
        }
        // Neutral colour for the non-accent parts; like the accent, it is picked per call from
        // dark.
        var lineBrush = Brush(dark ? "#D8DDE3" : "#3A3F47");
        // Same pair as Render, so the accent parts of a line icon match the filled edition in
        // either theme.
        var accentBrush = Brush(dark ? "#2EFFB8" : "#0B5E42");
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Only the pixel scale is pushed, because LineArts coordinates are already in the 24
            // grid and Line applies no offset or per-icon scale.
            dc.PushTransform(new ScaleTransform(px / 24d, px / 24d));
            // Parts draw in array order, each over the ones before, so an accent part listed last
            // sits on top of any line-coloured part it overlaps.
            for (int i = 0; i < inks.Length; i++)
            {
                // Accent and Fill are independent. A part can be a filled shape in the line
                // colour, as the last "cat-analysis" part is, or an accent stroke, as the third
                // "signin" part is.
                var brush = inks[i].Accent ? accentBrush : lineBrush;
                if (inks[i].Fill)
                {
                    dc.DrawGeometry(brush, null, geometries[i]);
                }
                else
                {
                    var pen = new Pen(brush, 1.5)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                        LineJoin = PenLineJoin.Round,
                    };
                    // A new frozen pen is made for each stroked part; only its brush varies
                    // between parts.
                    pen.Freeze();
                    // The null brush means the path is only outlined, so closed stroked shapes
                    // stay hollow even when their path ends with Z.
                    dc.DrawGeometry(null, pen, geometries[i]);
                }
            }
        }
        // Renders onto the same bitmap created at the start, now that the lookup has succeeded.
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Turns a #RRGGBB string into a frozen brush. A string the converter cannot read throws. The
    /// result is not cached, so every Render or Line call makes fresh brushes.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        // ConvertFromString returns object, so the cast to Color is needed; it holds for any
        // string the converter accepts as a colour.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Keyed by the icon id passed to Render. Entries are built during type initialisation, so this
    /// field must stay below SitePaths, which would otherwise still be null when read. The ids
    /// differ from LineArts: "signin" exists only there and throws in Render, while "project"
    /// exists only here and comes out blank from Line. A key written twice in this initialiser
    /// silently replaces the earlier entry, because the [key] = form uses the indexer.
    /// </summary>
    private static readonly Dictionary<string, Art> Arts = new()
    {
        ["site"] = Svg(0.029398362511, false, SitePaths),
        ["parcels"] = Svg(FontAwesome, false, ParcelPath),
        ["plans"] = Svg(FontAwesome, false,
            "M64 0c23.7 0 44.4 12.9 55.4 32l273.1 0c11.1-19.1 31.7-32 55.4-32 35.3 0 64 28.7 64 64 0 34-26.5 61.8-60 63.9l-2.1 2.9-71.5 99.1c3.6 8 5.6 16.9 5.6 26.2s-2 18.2-5.6 26.2l2.2 3.1 69.3 96 2.1 2.9c33.5 2.1 60 29.9 60 63.9 0 35.3-28.7 64-64 64-23.7 0-44.4-12.9-55.4-32l-273.1 0c-11.1 19.1-31.7 32-55.4 32-35.3 0-64-28.7-64-64 0-23.7 12.9-44.4 32-55.4l0-273.1C12.9 108.4 0 87.7 0 64 0 28.7 28.7 0 64 0zM394.2 413.4l-65.5-90.6-2.2-3.1c-2.1 .2-4.3 .3-6.5 .3-35.3 0-64-28.7-64-64s28.7-64 64-64c2.2 0 4.4 .1 6.5 .3l67.7-93.7c-.6-.9-1.1-1.7-1.6-2.6L119.4 96c-5.6 9.7-13.7 17.8-23.4 23.4l0 273.1c9.7 5.6 17.8 13.7 23.4 23.4l273.1 0c.5-.9 1.1-1.8 1.6-2.6z"),
        ["buildings"] = Svg(FontAwesome, false,
            "M271.9 20.2c-9.8-5.6-21.9-5.6-31.8 0l-224 128c-12.6 7.2-18.8 22-15.1 36S17.5 208 32 208l32 0 0 208 0 0-51.2 38.4C4.7 460.4 0 469.9 0 480 0 497.7 14.3 512 32 512l448 0c17.7 0 32-14.3 32-32 0-10.1-4.7-19.6-12.8-25.6l-51.2-38.4 0-208 32 0c14.5 0 27.2-9.8 30.9-23.8s-2.5-28.8-15.1-36l-224-128zM400 208l0 208-64 0 0-208 64 0zm-112 0l0 208-64 0 0-208 64 0zm-112 0l0 208-64 0 0-208 64 0zM256 96a32 32 0 1 1 0 64 32 32 0 1 1 0-64z"),
        ["roads"] = Svg(1d, true,
            "M7.5 2.5h9L21 21.5H3zM11 4.5v3h2v-3zM11 10v3.5h2V10zM11 16v3.5h2V16z"),
        ["contours"] = Svg(1d, true,
            "M12 2.5c6 0 9.5 3.6 9.5 8.3 0 5.2-4.4 10.7-10 10.7C6.2 21.5 2.5 17 2.5 12c0-5.4 4-9.5 9.5-9.5zm0 2.6c-4 0-6.9 2.9-6.9 6.9 0 3.7 2.6 6.9 5.9 6.9 4 0 7.4-4.2 7.4-8.1 0-3.3-2.4-5.7-6.4-5.7zm-.2 3c2.3 0 3.7 1.3 3.7 3 0 2.3-1.9 4.8-4.3 4.8-1.8 0-3.2-1.7-3.2-3.7 0-2.3 1.6-4.1 3.8-4.1z"),
        ["project"] = Svg(FontAwesome, false,
            "M200 48l112 0c4.4 0 8 3.6 8 8l0 40-128 0 0-40c0-4.4 3.6-8 8-8zm-56 8l0 40-80 0C28.7 96 0 124.7 0 160l0 96 512 0 0-96c0-35.3-28.7-64-64-64l-80 0 0-40c0-30.9-25.1-56-56-56L200 0c-30.9 0-56 25.1-56 56zM512 304l-192 0 0 16c0 17.7-14.3 32-32 32l-64 0c-17.7 0-32-14.3-32-32l0-16-192 0 0 112c0 35.3 28.7 64 64 64l384 0c35.3 0 64-28.7 64-64l0-112z"),
        ["aerial"] = Svg(FontAwesome, false,
            "M149.1 64.8L138.7 96 64 96C28.7 96 0 124.7 0 160L0 416c0 35.3 28.7 64 64 64l384 0c35.3 0 64-28.7 64-64l0-256c0-35.3-28.7-64-64-64l-74.7 0-10.4-31.2C356.4 45.2 338.1 32 317.4 32L194.6 32c-20.7 0-39 13.2-45.5 32.8zM256 192a96 96 0 1 1 0 192 96 96 0 1 1 0-192z"),
        ["search"] = Svg(FontAwesome, false,
            "M416 208c0 45.9-14.9 88.3-40 122.7L502.6 457.4c12.5 12.5 12.5 32.8 0 45.3s-32.8 12.5-45.3 0L330.7 376c-34.4 25.2-76.8 40-122.7 40C93.1 416 0 322.9 0 208S93.1 0 208 0S416 93.1 416 208zM208 352a144 144 0 1 0 0-288 144 144 0 1 0 0 288z"),
        ["cat-layers"] = Svg(FontAwesome, false,
            "M232.5 5.2c14.9-6.9 32.1-6.9 47 0l218.6 101c8.5 3.9 13.9 12.4 13.9 21.8s-5.4 17.9-13.9 21.8l-218.6 101c-14.9 6.9-32.1 6.9-47 0L13.9 149.8C5.4 145.8 0 137.3 0 128s5.4-17.9 13.9-21.8L232.5 5.2zM48.1 218.4l164.3 75.9c27.7 12.8 59.6 12.8 87.3 0l164.3-75.9 34.1 15.8c8.5 3.9 13.9 12.4 13.9 21.8s-5.4 17.9-13.9 21.8l-218.6 101c-14.9 6.9-32.1 6.9-47 0L13.9 277.8C5.4 273.8 0 265.3 0 256s5.4-17.9 13.9-21.8l34.1-15.8zM13.9 362.2l34.1-15.8 164.3 75.9c27.7 12.8 59.6 12.8 87.3 0l164.3-75.9 34.1 15.8c8.5 3.9 13.9 12.4 13.9 21.8s-5.4 17.9-13.9 21.8l-218.6 101c-14.9 6.9-32.1 6.9-47 0L13.9 405.8C5.4 401.8 0 393.3 0 384s5.4-17.9 13.9-21.8z"),
        ["cat-base"] = Svg(FontAwesome, false,
            "M384 96l-128 0 0 128 128 0 0-128zm64 128l0 192c0 35.3-28.7 64-64 64L64 480c-35.3 0-64-28.7-64-64L0 96C0 60.7 28.7 32 64 32l320 0c35.3 0 64 28.7 64 64l0 128zM64 288l0 128 128 0 0-128-128 0zm128-64l0-128-128 0 0 128 128 0zm64 64l0 128 128 0 0-128-128 0z").At(3.25, 2),
        ["cat-map"] = Svg(FontAwesome, false,
            "M192 284.4C256.1 269.9 304 212.5 304 144 304 64.5 239.5 0 160 0S16 64.5 16 144c0 68.5 47.9 125.9 112 140.4L128 480c0 17.7 14.3 32 32 32s32-14.3 32-32l0-195.6zM168 96c-30.9 0-56 25.1-56 56 0 13.3-10.7 24-24 24s-24-10.7-24-24c0-57.4 46.6-104 104-104 13.3 0 24 10.7 24 24s-10.7 24-24 24z").At(5.75, 2),
        ["cat-plans"] = Svg(FontAwesome, false,
            "M384 96l0 128-128 0 0-128 128 0zm0 192l0 128-128 0 0-128 128 0zM192 224l-128 0 0-128 128 0 0 128zM64 288l128 0 0 128-128 0 0-128zM64 32C28.7 32 0 60.7 0 96L0 416c0 35.3 28.7 64 64 64l320 0c35.3 0 64-28.7 64-64l0-320c0-35.3-28.7-64-64-64L64 32z").At(3.25, 2),
        ["cat-poi"] = Svg(FontAwesome, false,
            "M0 188.6C0 84.4 86 0 192 0S384 84.4 384 188.6c0 119.3-120.2 262.3-170.4 316.8-11.8 12.8-31.5 12.8-43.3 0-50.2-54.5-170.4-197.5-170.4-316.8zM192 256a64 64 0 1 0 0-128 64 64 0 1 0 0 128z").At(4.5, 2),
        ["cat-analysis"] = Svg(FontAwesome, false, "M32 32c17.7 0 32 14.3 32 32l0 336c0 8.8 7.2 16 16 16l400 0c17.7 0 32 14.3 32 32s-14.3 32-32 32L80 480c-44.2 0-80-35.8-80-80L0 64C0 46.3 14.3 32 32 32zM144 224c17.7 0 32 14.3 32 32l0 64c0 17.7-14.3 32-32 32s-32-14.3-32-32l0-64c0-17.7 14.3-32 32-32zm144-64l0 160c0 17.7-14.3 32-32 32s-32-14.3-32-32l0-160c0-17.7 14.3-32 32-32s32 14.3 32 32zm80 32c17.7 0 32 14.3 32 32l0 96c0 17.7-14.3 32-32 32s-32-14.3-32-32l0-96c0-17.7 14.3-32 32-32zM512 96l0 224c0 17.7-14.3 32-32 32s-32-14.3-32-32l0-224c0-17.7 14.3-32 32-32s32 14.3 32 32z"),
        ["cat-transport"] = Svg(1d, true,
            "M6.5 3h11a3 3 0 0 1 3 3v9a3 3 0 0 1-3 3h-11a3 3 0 0 1-3-3v-9a3 3 0 0 1 3-3zM5.9 6v5.4h12.2V6zM7.6 13.2a1.4 1.4 0 1 0 0 2.8 1.4 1.4 0 0 0 0-2.8zM16.4 13.2a1.4 1.4 0 1 0 0 2.8 1.4 1.4 0 0 0 0-2.8zM5.5 18.6h3.4v3H5.5zM15.1 18.6h3.4v3h-3.4z"),
        ["sheet"] = Svg(1d, true,
            "M4 2.5h16v19H4zM6 4.5v11h12v-11zM6 17.5v2h7v-2zM15 17.5v2h3v-2z"),
        ["elements"] = Svg(1d, false,
            "M3 3h8v8H3zM13 3h8v8h-8zM3 13h8v8H3zM13 13h8v8h-8z"),
        ["ai"] = Svg(1d, false,
            "M12 2l2.3 6.4L21 11l-6.7 2.6L12 20l-2.3-6.4L3 11l6.7-2.6zM19 15.5l.9 2.1 2.1.9-2.1.9-.9 2.1-.9-2.1-2.1-.9 2.1-.9z"),
        ["export"] = Svg(1d, false,
            "M11 3h2v9.2l3.3-3.3 1.4 1.4L12 16l-5.7-5.7 1.4-1.4L11 12.2zM4 15h2v4h12v-4h2v6H4z"),
        ["upload"] = Svg(1d, false,
            "M11 16h2V6.8l3.3 3.3 1.4-1.4L12 3 6.3 8.7l1.4 1.4L11 6.8zM4 15h2v4h12v-4h2v6H4z"),
        ["info"] = Svg(1d, true,
            "M2.5 12a9.5 9.5 0 1 0 19 0a9.5 9.5 0 1 0 -19 0zM4.5 12a7.5 7.5 0 1 0 15 0a7.5 7.5 0 1 0 -15 0zM11 10.5h2v7h-2zM11 6.5h2v2h-2z"),
        ["insert-file"] = Svg(FontAwesome, false,
            "M64 32C28.7 32 0 60.7 0 96L0 416c0 35.3 28.7 64 64 64l320 0c35.3 0 64-28.7 64-64l0-320c0-35.3-28.7-64-64-64L64 32zm64 80a48 48 0 1 1 0 96 48 48 0 1 1 0-96zM272 224c8.4 0 16.1 4.4 20.5 11.5l88 144c4.5 7.4 4.7 16.7 .5 24.3S368.7 416 360 416L88 416c-8.9 0-17.2-5-21.3-12.9s-3.5-17.5 1.6-24.8l56-80c4.5-6.4 11.8-10.2 19.7-10.2s15.2 3.8 19.7 10.2l26.4 37.8 61.4-100.5c4.4-7.1 12.1-11.5 20.5-11.5z").At(3.25, 2),
        ["cat-environment"] = Svg(1d, false,
            "M2.5 9a5.5 5.5 0 1 0 11 0a5.5 5.5 0 1 0 -11 0zM10.5 9a5.5 5.5 0 1 0 11 0a5.5 5.5 0 1 0 -11 0zM6.5 14.5a5.5 5.5 0 1 0 11 0a5.5 5.5 0 1 0 -11 0z"),
    };

    /// <summary>
    /// Parsed line geometries per icon id, filled lazily by Line. Entries are never removed, and
    /// one is stored only after a LineArts lookup succeeds, so the cache holds at most one entry
    /// per LineArts key.
    /// </summary>
    private static readonly Dictionary<string, Geometry[]> lineCache = new();

    /// <summary>
    /// Line-edition parts per icon id, with coordinates directly in the 24 grid. Half the 1.5-unit
    /// pen lies outside the path, and anything past the bitmap edge is cut off, so strokes need to
    /// stay at least 0.75 units inside the 0 to 24 box; a stroke on x = 1.5 reaches exactly 0.75.
    /// As in Arts, a repeated key replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, Ink[]> LineArts = new()
    {
        ["site"] = new[]
        {
            new Ink("M9 14.5H6L2.5 20.5H21.5L18 14.5H15", false, false),
            new Ink("M12 17.5C9 14 7.5 11.5 7.5 8.5A4.5 4.5 0 0 1 16.5 8.5C16.5 11.5 15 14 12 17.5Z", false, false),
            new Ink("M10.5 8.5a1.5 1.5 0 1 0 3 0a1.5 1.5 0 1 0 -3 0Z", true, true),
        },
        ["signin"] = new[]
        {
            new Ink("M6 7.5a3.5 3.5 0 1 0 7 0a3.5 3.5 0 1 0 -7 0", false, false),
            new Ink("M3 20.5c0-3.5 2.5-6 6.5-6s6.5 2.5 6.5 6", false, false),
            new Ink("M21.5 11H15.5 M18 8.5L15.5 11L18 13.5", true, false),
        },
        ["project-data"] = new[]
        {
            new Ink("M10 11H7.5A2.5 2.5 0 0 1 7.5 6A5 5 0 0 1 17 5A3 3 0 0 1 17 11H14", false, false),
            new Ink("M3.5 15.5V20.5H20.5V15.5", false, false),
            new Ink("M12 8V17.5 M9 14.5L12 17.5L15 14.5", true, false),
        },
        ["project-upload"] = new[]
        {
            new Ink("M5.5 2.5H14L18.5 7V21.5H5.5Z M14 2.5V7H18.5", false, false),
            new Ink("M12 18.5V10.5 M9 13.5L12 10.5L15 13.5", true, false),
        },
        ["search"] = new[]
        {
            new Ink("M3.5 10a6.5 6.5 0 1 0 13 0a6.5 6.5 0 1 0 -13 0", false, false),
            new Ink("M15 15L21 21", false, false),
            new Ink("M10 13.5C8.5 12 7.5 10.8 7.5 9.5A2.5 2.5 0 0 1 12.5 9.5C12.5 10.8 11.5 12 10 13.5Z", true, true),
        },
        ["plans"] = new[]
        {
            new Ink("M3.5 3.5H20.5V20.5H3.5Z", false, false),
            new Ink("M7 8L15.5 6.5L17.5 12.5L13.5 17.5L7.5 16Z", false, false),
            new Ink("M10 10L14 9.5L15 13L11 14Z", true, true),
        },
        ["parcels"] = new[]
        {
            new Ink("M3.5 5H20.5V19H3.5Z", false, false),
            new Ink("M3.5 12H20.5 M9.5 5V12 M15 5V12 M12 12V19", false, false),
            new Ink("M13.5 13.5H19V17.5H13.5Z", true, true),
        },
        ["buildings"] = new[]
        {
            new Ink("M3.5 3.5H12.5V8.5H8.5V12.5H3.5Z", false, false),
            new Ink("M15.5 3.5H20.5V12.5H15.5Z M3.5 15.5H11.5V20.5H3.5Z", false, false),
            new Ink("M15.5 15.5H20.5V20.5H15.5Z", true, true),
        },
        ["roads"] = new[]
        {
            new Ink("M1.5 7H7V1.5M17 1.5V7H22.5M22.5 17H17V22.5M7 22.5V17H1.5", false, false),
            new Ink("M3 12H5M19 12H21M12 3V5M12 19V21", true, false),
        },
        ["contours"] = new[]
        {
            new Ink("M2.5 14.5C2 9.5 6 5.5 11 6C13.5 6.5 14.5 4 17.5 4.5C21 5 22 9 21.5 12.5C21 17 17.5 20 12.5 19.5C9.5 19 8 20.5 5.5 19.5C3.5 18.5 2.5 17 2.5 14.5Z", false, false),
            new Ink("M7 13.5C7 11 9 9.5 11.5 10C14 10.5 14.5 8.5 16.5 9C18 9.5 18 12 17 14C16 16 13 16 11 15.5C9 15.5 7 15.5 7 13.5Z", true, false),
            new Ink("M13.5 12.5C13.5 11.5 14.5 11.5 15 12C15.5 12.5 14.5 13.5 13.5 12.5Z", false, false),
        },
        ["aerial"] = new[]
        {
            new Ink("M2.5 4.5H21.5V19.5H2.5Z", false, false),
            new Ink("M2.5 17L8.5 11L13 15.5L16 12.5L21.5 18", false, false),
            new Ink("M14.5 8a2 2 0 1 0 4 0a2 2 0 1 0 -4 0Z", true, true),
        },
        ["stats-map"] = new[]
        {
            new Ink("M2.5 3.5H21.5V20.5H2.5Z", false, false),
            new Ink("M2.5 12L11 10L12.5 3.5M11 10L13.5 20.5M11 10L21.5 13", false, false),
            new Ink("M14 5.5H19.5V10.5L13.5 8.5Z", true, true),
            new Ink("M4.5 17L7 14.5M4.5 19.5L9.5 14.5M7.5 19.5L10.5 16.5", false, false),
        },
        ["layers"] = new[]
        {
            new Ink("M12 3.5L21.5 8L12 12.5L2.5 8Z", true, false),
            new Ink("M2.5 12L12 16.5L21.5 12", false, false),
            new Ink("M2.5 16L12 20.5L21.5 16", false, false),
        },
        ["cat-base"] = new[]
        {
            new Ink("M2.5 5.5L8.5 3.5L15.5 5.5L21.5 3.5V18.5L15.5 20.5L8.5 18.5L2.5 20.5Z", false, false),
            new Ink("M4.5 15L7 12.5M9.5 11.5L11.5 13M13.5 12.5L15 10M17.5 9L19.5 8.5", true, false),
        },
        ["cat-transport"] = new[]
        {
            new Ink("M7.5 2.5H16.5A2.5 2.5 0 0 1 19 5V14.5A2.5 2.5 0 0 1 16.5 17H7.5A2.5 2.5 0 0 1 5 14.5V5A2.5 2.5 0 0 1 7.5 2.5Z", false, false),
            new Ink("M7.5 6H16.5V10H7.5Z", false, false),
            new Ink("M8.5 17L6 21.5M15.5 17L18 21.5", false, false),
            new Ink("M7.5 13.5a1 1 0 1 0 2 0a1 1 0 1 0 -2 0ZM14.5 13.5a1 1 0 1 0 2 0a1 1 0 1 0 -2 0Z", true, true),
        },
        ["cat-environment"] = new[]
        {
            new Ink("M5 13A3 3 0 0 1 3.5 7.5A4 4 0 0 1 11 5A3.5 3.5 0 0 1 12 13Z", false, false),
            new Ink("M8 13V20.5M2.5 20.5H11.5", false, false),
            new Ink("M13.5 15c1.5-1.5 3-1.5 4.5 0s3 1.5 4.5 0", true, false),
            new Ink("M13.5 19c1.5-1.5 3-1.5 4.5 0s3 1.5 4.5 0", false, false),
        },
        ["cat-poi"] = new[]
        {
            new Ink("M8.5 21.5C8.5 21.5 3 15.5 3 10A5.5 5.5 0 0 1 14 10C14 15.5 8.5 21.5 8.5 21.5Z", false, false),
            new Ink("M6.5 10a2 2 0 1 0 4 0a2 2 0 1 0 -4 0Z", true, true),
            new Ink("M18.5 10.5C18.5 10.5 15.5 7.5 15.5 5A3 3 0 0 1 21.5 5C21.5 7.5 18.5 10.5 18.5 10.5Z", false, false),
            new Ink("M19 21.5C19 21.5 16.5 19 16.5 16.5A2.5 2.5 0 0 1 21.5 16.5C21.5 19 19 21.5 19 21.5Z", false, false),
        },
        ["cat-analysis"] = new[]
        {
            new Ink("M5 5.5a2 2 0 1 0 4 0a2 2 0 1 0 -4 0Z", true, true),
            new Ink("M7 1.5v0.5M11.5 5.5H11M3 5.5h-0.5M10 2.5l0.5-0.5M4 2.5l-0.5-0.5", true, false),
            new Ink("M2 21.5h20M10 21.5V11h5.5v10.5", false, false),
            new Ink("M15.5 11l6.5 10.5", false, false),
            new Ink("M15.5 13.5l5 8h-5Z", false, true),
        },
        ["insert-scale"] = new[]
        {
            new Ink("M3.5 2.5h14v12h-14Z", false, false),
            new Ink("M3.5 12.5l4-4 3 3 2-2 5 5", false, false),
            new Ink("M12.5 6a1.5 1.5 0 1 0 3 0a1.5 1.5 0 1 0 -3 0Z", false, true),
            new Ink("M2.5 17.5h19v4h-19Z", false, false),
            new Ink("M6.5 17.5v2M10.5 17.5v1M14.5 17.5v2M18.5 17.5v1", true, false),
        },
        ["sheet"] = new[]
        {
            new Ink("M2.5 4.5h19v15h-19Z", false, false),
            new Ink("M16.5 4.5v15M4.5 6.5h10v11h-10Z", false, false),
            new Ink("M18 15h2v3h-2Z", true, true),
        },
        ["elements"] = new[]
        {
            new Ink("M4 12a8 8 0 1 0 16 0a8 8 0 1 0 -16 0Z", false, false),
            new Ink("M12 5.5L16 17.5L12 14.5L8 17.5Z", false, false),
            new Ink("M12 5.5V14.5L8 17.5Z", true, true),
        },
        ["blocks"] = new[]
        {
            new Ink("M3.5 3.5h7v7h-7ZM13.5 3.5h7v7h-7ZM3.5 13.5h7v7h-7Z", false, false),
            new Ink("M13.5 13.5h7v7h-7Z", true, true),
        },
        ["export"] = new[]
        {
            new Ink("M13.5 16v5.5h-10v-19h7l3 3v4.5", false, false),
            new Ink("M10.5 2.5v3h3", false, false),
            new Ink("M8.5 13h12.5M18 10l3 3-3 3", true, false),
        },
        ["info"] = new[]
        {
            new Ink("M2.5 9.5h9M2.5 9.5v8h6", false, false),
            new Ink("M10.5 11.5v10l2.5-2.5 2 3.5 2-1-2-3.5h3.5Z", false, false),
            new Ink("M14 6a4 4 0 1 0 8 0a4 4 0 1 0 -8 0Z", true, false),
            new Ink("M18 5.5v3M18 3.5v0", true, false),
        },
        ["coord-frame"] = new[]
        {
            new Ink("M5.5 5.5h13v13h-13Z", false, false),
            new Ink("M12 5.5v2.5M12 18.5V16M5.5 12h2.5M18.5 12H16M10 2.5h4M2.5 10v4", false, false),
            new Ink("M10 12h4M12 10v4", true, false),
        },
        ["live-map"] = new[]
        {
            new Ink("M2.5 6l6-2.5 7 2.5 6-2.5v15l-6 2.5-7-2.5-6 2.5Z", false, false),
            new Ink("M8.5 3.5v15M15.5 6v15", false, false),
            new Ink("M10.5 12a1.5 1.5 0 1 0 3 0a1.5 1.5 0 1 0 -3 0Z", true, true),
            new Ink("M10 9.5a3 3 0 0 0 0 5M14 9.5a3 3 0 0 1 0 5", true, false),
        },
        ["my-tools"] = new[]
        {
            new Ink("M3.5 9.5h17v10h-17Z", false, false),
            new Ink("M9 9.5V6.5a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v3", false, false),
            new Ink("M3.5 13.5h6.5M14 13.5h6.5", false, false),
            new Ink("M10.5 12h3v3.5h-3Z", true, true),
        },
        ["feedback"] = new[]
        {
            new Ink("M4.5 4.5h15a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1h-8l-4.5 3.5v-3.5h-2.5a1 1 0 0 1-1-1v-10a1 1 0 0 1 1-1Z", false, false),
            new Ink("M7 10.5a1.25 1.25 0 1 0 2.5 0a1.25 1.25 0 1 0-2.5 0ZM10.75 10.5a1.25 1.25 0 1 0 2.5 0a1.25 1.25 0 1 0-2.5 0ZM14.5 10.5a1.25 1.25 0 1 0 2.5 0a1.25 1.25 0 1 0-2.5 0Z", true, true),
        },
        ["mavat"] = new[]
        {
            new Ink("M5 2.5h9.5l4.5 4.5v14.5h-14Z", false, false),
            new Ink("M14.5 2.5V7h4.5", false, false),
            new Ink("M8 7.5h3.5", false, false),
            new Ink("M8.5 14.5l2.5 2.5l4.5-5", true, false),
        },
        ["mavat-plan"] = new[]
        {
            new Ink("M2.5 8.5l8.5-4.5l8.5 4.5l-8.5 4.5Z", false, false),
            new Ink("M2.5 12.5l8.5 4.5l2-1", false, false),
            new Ink("M2.5 16.5l8.5 4.5l1-0.5", false, false),
            new Ink("M15.5 17.5a2.5 2.5 0 1 0 5 0a2.5 2.5 0 1 0-5 0ZM18 13.5v0.5M18 21v0.5M14 17.5h0.5M21.5 17.5h0.5M15.5 15l0.25 0.25M20.25 19.75l0.25 0.25M20.5 15l-0.25 0.25M15.75 19.75l-0.25 0.25", true, false),
        },
        ["mavat-blue-line"] = new[]
        {
            new Ink("M14.5 14.5L16.5 6.5L10 3.5L3.5 6V15.5", false, false),
            new Ink("M3.5 15.5L11.5 20.5", true, false),
            new Ink("M11.5 20.5L12 17L18.5 10.5L21.5 13.5L15 20Z", false, false),
            new Ink("M12 17l3 3", false, false),
        },
        ["mavat-cells"] = new[]
        {
            new Ink("M3.5 7.5l8-4.5l9 3.5l-1 11l-8.5 3.5l-7.5-4Z", false, false),
            new Ink("M11.5 3v9.5l8.5-0.5M11.5 12.5l-8 1.5M11.5 12.5L11 20.5", false, false),
            new Ink("M13 5.5l6 2.5l-0.5 2.5l-5.5 0.5Z", true, true),
        },
        ["mavat-frames"] = new[]
        {
            new Ink("M2.5 3.5h12v10h-12Z", false, false),
            new Ink("M9.5 10.5h12v10h-12Z", false, false),
            new Ink("M9.5 10.5h5v3h-5Z", true, true),
        },
        ["mavat-parcels"] = new[]
        {
            new Ink("M3.5 3.5h17v17h-17Z", false, false),
            new Ink("M3.5 12H12", false, false),
            new Ink("M12 3.5V6M12 8.5V11M12 13.5V16M12 18.5V20.5", true, false),
        },
        ["mavat-check"] = new[]
        {
            new Ink("M10.5 21.5H5.5a1 1 0 0 1-1-1V3.5a1 1 0 0 1 1-1H13l4.5 4.5V9", false, false),
            new Ink("M7.5 7.5H11M7.5 11H10", false, false),
            new Ink("M12 15.5a3.5 3.5 0 1 0 7 0a3.5 3.5 0 1 0 -7 0M18 18L21.5 21.5", false, false),
            new Ink("M14.5 14.5l2 2M16.5 14.5l-2 2", true, false),
        },
        ["mavat-export"] = new[]
        {
            new Ink("M3 9.5h18v3H3Z", false, false),
            new Ink("M4.5 12.5V20a1 1 0 0 0 1 1h13a1 1 0 0 0 1-1V12.5", false, false),
            new Ink("M12 12.5V14M12 16V17.5", false, false),
            new Ink("M12 2.5V7.5M9.5 5l2.5 2.5 2.5-2.5", true, false),
        },
        ["area"] = new[]
        {
            new Ink("M3 3.5H21V16.5H3Z", false, false),
            new Ink("M12 3.5V9.5M12 13V16.5", false, false),
            new Ink("M3 20.5H21M3 19V22M21 19V22", false, false),
            new Ink("M3 10L9.5 3.5M5 16.5L12 9.5", true, false),
        },
        ["ai"] = new[]
        {
            new Ink("M4.5 3.5h15a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H10.5L6 20.5v-4H4.5a2 2 0 0 1-2-2v-9a2 2 0 0 1 2-2Z", false, false),
            new Ink("M12 5.5Q12.5 9.5 16.5 10Q12.5 10.5 12 14.5Q11.5 10.5 7.5 10Q11.5 9.5 12 5.5Z", true, true),
        },
        ["ai-trace"] = new[]
        {
            new Ink("M2.5 2.5h3.5v3.5h-3.5ZM7 2.5h3.5v3.5h-3.5ZM2.5 7h3.5v3.5h-3.5Z", false, true),
            new Ink("M4 20.5L11 18.5L14.5 10.5L20.5 6", true, false),
            new Ink("M2.5 19h3v3h-3ZM13 9h3v3h-3ZM19 4.5h3v3h-3Z", false, true),
        },
        ["ai-enhance"] = new[]
        {
            new Ink("M2.5 8.5a1 1 0 0 1 1-1H14M17.5 12.5V20.5a1 1 0 0 1-1 1h-13a1 1 0 0 1-1-1V8.5", false, false),
            new Ink("M2.5 18.5l4-4.5 3.5 3.5 2.5-2.5 5 4.5", false, false),
            new Ink("M18.5 1.5Q19 5 22.5 5.5Q19 6 18.5 9.5Q18 6 14.5 5.5Q18 5 18.5 1.5Z", true, true),
        },
        ["ai-restyle"] = new[]
        {
            new Ink("M10 7.5H3.5a1 1 0 0 0-1 1v12a1 1 0 0 0 1 1h12a1 1 0 0 0 1-1V14", false, false),
            new Ink("M2.5 18.5l4-4 3 3 2-2 5 5", false, false),
            new Ink("M21.5 2.5L16 8", false, false),
            new Ink("M15 7l2 2-2.5 2.5c-1 1-3 1.5-3.5 1s0-2.5 1-3.5Z", true, true),
        },
        ["upload-dwg"] = new[]
        {
            new Ink("M8 17H6.5a4 4 0 0 1-0.5-8a6 6 0 0 1 11.5-1a4.5 4.5 0 0 1 0.5 9H16", false, false),
            new Ink("M8.5 21.5H15.5", false, false),
            new Ink("M12 18.5V10.5M9 13.5l3-3 3 3", true, false),
        },
    };

    // One line part: a path drawn in the accent or the line colour, either
    // filled or stroked.
    internal readonly struct Ink
    {
        /// <summary>
        /// D holds path markup in 24-grid units and is parsed only on the first Line call for its
        /// icon, so a malformed string fails there, not at startup.
        /// </summary>
        public readonly string D; public readonly bool Accent, Fill;
        /// <summary>
        /// Arguments run d, accent, fill. So new Ink(path, true, false) is an accent stroke and new
        /// Ink(path, false, true) is a filled shape in the line colour. Swapping the two booleans
        /// changes colour and style together without any error.
        /// </summary>
        public Ink(string d, bool accent, bool fill) { D = d; Accent = accent; Fill = fill; }
    }
}
