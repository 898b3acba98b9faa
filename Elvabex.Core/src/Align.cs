using System;

namespace Elvabex.Core
{
    // A 2D map for one picture: where a point in the picture lands on the drawing.
    // Column grows to the right, row grows downwards -- an image's own axes.
    public sealed class Affine
    {
        public double A, B, C;   // col' = A*col + B*row + C
        public double D, E, F;   // row' = D*col + E*row + F

        public double[] Apply(double col, double row)
        {
            return new[] { A * col + B * row + C, D * col + E * row + F };
        }

        public double Scale
        {
            get { return Math.Sqrt(A * A + D * D); }
        }

        // The picture's frame on the drawing: the corner at its last row and first column, the
        // vector along that last row, and the vector from it to the first row.
        public double[][] Frame(int w, int h)
        {
            var o = Apply(0, h);
            var u = Apply(w, h);
            var v = Apply(0, 0);
            return new[] { o, new[] { u[0] - o[0], u[1] - o[1] }, new[] { v[0] - o[0], v[1] - o[1] } };
        }

        // The same picture, dragged across the canvas.
        public Affine Shift(double dx, double dy)
        {
            return new Affine { A = A, B = B, C = C + dx, D = D, E = E, F = F + dy };
        }
    }

    // Turning the user's marks on a picture into the one map it is inserted with:
    // base point, scale factor, rotation. Everything here is plain numbers; no document is
    // ever touched.
    public static class Align
    {
        public static double Length(double[] a, double[] b)
        {
            return Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
        }

        // The scale factor that makes the picture's reference segment as long as the user
        // says it is. None when both ends are one point or the length is not a positive number.
        public static double? Scale(double[] a, double[] b, double metres)
        {
            double len = Length(a, b);
            if (len < 1e-9 || !(metres > 0) || double.IsInfinity(metres))
            {
                return null;
            }
            return metres / len;
        }

        // The rotation that turns the marked arrow, from tail to tip, to grid north. With yDown
        // the marks are in image rows, which grow downward, and are flipped first.
        // None when the tail and the tip are the same point.
        public static double? North(double[] tail, double[] tip, bool yDown)
        {
            double x = tip[0] - tail[0];
            double y = tip[1] - tail[1];
            if (yDown)
            {
                y = -y;
            }
            if (Math.Abs(x) < 1e-12 && Math.Abs(y) < 1e-12)
            {
                return null;
            }
            return Norm(Math.PI / 2 - Math.Atan2(y, x));
        }

        // Into the half-open range around zero, so that a rotation of -190 degrees reads as
        // +170 and a correction that is already right reads as zero rotation.
        public static double Norm(double a)
        {
            a %= 2 * Math.PI;
            if (a <= -Math.PI) a += 2 * Math.PI;
            if (a > Math.PI) a -= 2 * Math.PI;
            return a;
        }

        // The bearing the marked arrow points in image pixels, in degrees clockwise from up.
        public static double ArrowDegrees(double[] tail, double[] tip)
        {
            double deg = Math.Atan2(tip[0] - tail[0], tail[1] - tip[1]) * 180 / Math.PI;
            return (deg + 360) % 360;
        }

        // The tip of an arrow of this length at this bearing, in image pixels.
        public static double[] ArrowTip(double[] tail, double degrees, double len)
        {
            double rad = degrees * Math.PI / 180;
            return new[] { tail[0] + len * Math.Sin(rad), tail[1] - len * Math.Cos(rad) };
        }

        // Scale and rotation about the anchor pixel, and the offset that carries the anchor
        // pixel onto the given drawing point.
        public static Affine Similarity(double[] anchorPx, double[] anchor, double scale, double rotation)
        {
            double c = Math.Cos(rotation) * scale;
            double s = Math.Sin(rotation) * scale;
            var t = new Affine { A = c, B = s, D = s, E = -c };
            var p = t.Apply(anchorPx[0], anchorPx[1]);
            t.C = anchor[0] - p[0];
            t.F = anchor[1] - p[1];
            return t;
        }

        public sealed class Marks
        {
            public double[] ScaleA, ScaleB;
            public double Metres;
            public double[] NorthTail, NorthTip;
            public double[] Point;
            public double[] PointItm; // the point's coordinates, ITM metres
        }

        public sealed class Solved
        {
            public double Scale;
            public double Rotation;     // radians, drawing frame, counter-clockwise positive
            public double[] AnchorPx;   // the anchor on the picture
            public double[] AnchorItm;  // the reference point's coordinates, when one was given
            public string Error;        // Hebrew, says what the user still has to give

            // The whole map with the anchor at this point: picture pixel -> drawing.
            public Affine At(double[] drawingPoint)
            {
                return Similarity(AnchorPx, drawingPoint, Scale, Rotation);
            }
        }

        // The marks into one map. If no reference point was given, the anchor is the picture's
        // middle.
        public static Solved Solve(Marks m, int width, int height)
        {
            if (m.ScaleA == null || m.ScaleB == null)
            {
                return new Solved { Error = "סמנו קו קנה מידה: שתי נקודות על התמונה ואורכו האמיתי במטרים." };
            }
            var scale = Scale(m.ScaleA, m.ScaleB, m.Metres);
            if (scale == null)
            {
                return new Solved { Error = "קו קנה המידה צריך שתי נקודות שונות ואורך אמיתי גדול מאפס." };
            }

            double rot = m.NorthTail != null && m.NorthTip != null
                ? North(m.NorthTail, m.NorthTip, yDown: true) ?? 0
                : 0;

            var s = new Solved { Scale = scale.Value, Rotation = rot, AnchorPx = new[] { width / 2.0, height / 2.0 } };
            if (m.Point != null && m.PointItm != null)
            {
                s.AnchorPx = m.Point;
                s.AnchorItm = m.PointItm;
            }
            else if (m.Point != null || m.PointItm != null)
            {
                return new Solved { Error = "לנקודת הציון צריך גם נקודה על התמונה וגם קואורדינטות X,Y." };
            }
            return s;
        }

        // ITM easting and northing from one field: two numbers separated by commas, spaces,
        // semicolons or tabs, accepted only inside Israel.
        public static double[] ParseItm(string text)
        {
            var parts = (text ?? "").Split(new[] { ',', ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return null;
            double x, y;
            if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y))
                return null;
            return Itm.InIsrael(x, y) ? new[] { x, y } : null;
        }
    }
}
