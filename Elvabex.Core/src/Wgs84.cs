/*
 * Converts ITM grid coordinates to WGS84 latitude and longitude in degrees. FromItm first inverts
 * the projection on the GRS80 ellipsoid with series expansions, giving geodetic latitude and
 * longitude. Ecef turns that point, taken at zero height, into geocentric coordinates, and a
 * seven-parameter Helmert shift moves them to the WGS84 datum. A short iteration then recovers
 * latitude on the WGS84 ellipsoid. Input is easting then northing in metres; output is latitude
 * then longitude.
 */
using System;

namespace Elvabex.Core;

/// <summary>
/// ITM grid coordinates to WGS84 latitude and longitude, through a 7-parameter Helmert shift.
/// </summary>
public static class Wgs84
{
    private const double A = 6378137.0;            // GRS80 semi-major (meters)
    private const double Fg = 1 / 298.257222101;   // GRS80 flattening
    private const double Fw = 1 / 298.257223563;   // WGS84 flattening
    /// <summary>
    /// Latitude and longitude of the projection origin, in radians; K0 is the central scale factor
    /// and E0, N0 the grid values at the origin.
    /// </summary>
    private const double Lat0 = 31.73439361111111 * Math.PI / 180;
    private const double Lon0 = 35.20451694444445 * Math.PI / 180;
    private const double K0 = 1.0000067;
    private const double E0 = 219529.584, N0 = 626907.39;
    /// <summary>
    /// Helmert translation in metres along X, Y and Z.
    /// </summary>
    private static readonly double[] T = { -24.0024, -17.1032, -17.8444 };
    private static readonly double[] R = { -0.33077, -1.85269, 1.66969 };    // arcsec
    private const double Ppm = 5.42480;                                       // ppm

    public static double[] FromItm(double[] itm)
    {
        double e2 = 1 - (1 - Fg) * (1 - Fg);

        // Meridian arc on GRS80, as a truncated series.
        double e22 = e2 * e2, e23 = e22 * e2;
        Func<double, double> mer = phi => A * ((1 - e2 / 4 - 3 * e22 / 64 - 5 * e23 / 256) * phi
            - (3 * e2 / 8 + 3 * e22 / 32 + 45 * e23 / 1024) * Math.Sin(2 * phi)
            + (15 * e22 / 256 + 45 * e23 / 1024) * Math.Sin(4 * phi)
            - (35 * e23 / 3072) * Math.Sin(6 * phi));
        double base1 = e2 / (1 - e2);

        // Meridian distance of the point (the origin's arc plus the northing offset with K0
        // removed), divided by the series' leading term to give the rectifying latitude p.
        double p = (mer(Lat0) + (itm[1] - N0) / K0) / (A * (1 - e2 / 4 - 3 * e22 / 64 - 5 * e23 / 256));
        double n = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));
        // The series in n turns p into the footpoint latitude, where the meridian arc equals that
        // distance.
        double lat = p + (3 * n / 2 - 27 * Math.Pow(n, 3) / 32) * Math.Sin(2 * p)
                   + (21 * n * n / 16 - 55 * Math.Pow(n, 4) / 32) * Math.Sin(4 * p)
                   + (151 * Math.Pow(n, 3) / 96) * Math.Sin(6 * p)
                   + (1097 * Math.Pow(n, 4) / 512) * Math.Sin(8 * p);

        double sp = Math.Sin(lat), cp = Math.Cos(lat), tp = Math.Tan(lat);
        double c = base1 * cp * cp, tt = tp * tp;
        // rho is the prime-vertical radius and v the meridian radius at the footpoint; dd is the
        // easting offset in units of rho, scaled by K0.
        double rho = A / Math.Sqrt(1 - e2 * sp * sp);
        double v = A * (1 - e2) / Math.Pow(1 - e2 * sp * sp, 1.5);
        double dd = (itm[0] - E0) / (rho * K0);
        double phi = lat - rho * tp / v * (dd * dd / 2
            - (5 + 3 * tt + 10 * c - 4 * c * c - 9 * base1) * Math.Pow(dd, 4) / 24
            + (61 + 90 * tt + 298 * c + 45 * tt * tt - 252 * base1 - 3 * c * c) * Math.Pow(dd, 6) / 720);
        double lam = Lon0 + (dd - (1 + 2 * tt + c) * Math.Pow(dd, 3) / 6
            + (5 - 2 * c + 28 * tt - 3 * c * c + 8 * base1 + 24 * tt * tt) * Math.Pow(dd, 5) / 120) / cp;

        // Geodetic to geocentric on GRS80, then translation, rotation and scale to WGS84.
        var geo = Ecef(phi, lam, e2);
        // Arc-seconds to radians; the rotations are applied as a small-angle matrix, then the
        // result is scaled by 1 + Ppm × 10⁻⁶ and translated.
        const double arc = Math.PI / 648000;
        double rx = R[0] * arc, ry = R[1] * arc, rz = R[2] * arc;
        double s = 1 + Ppm * 1e-6;
        double xw = T[0] + s * (geo[0] - rz * geo[1] + ry * geo[2]);
        double yw = T[1] + s * (rz * geo[0] + geo[1] - rx * geo[2]);
        double zw = T[2] + s * (-ry * geo[0] + rx * geo[1] + geo[2]);

        // And back: geodetic on WGS84.
        double e2w = 1 - (1 - Fw) * (1 - Fw);
        double pp = Math.Sqrt(xw * xw + yw * yw);
        double lat2 = Math.Atan2(zw, pp * (1 - e2w));
        // Six passes of the fixed-point update of latitude through height; longitude needs none
        // and comes straight from atan2.
        for (int i = 0; i < 6; i++)
        {
            double s2 = Math.Sin(lat2);
            double norm = A / Math.Sqrt(1 - e2w * s2 * s2);
            double h = pp / Math.Cos(lat2) - norm;
            lat2 = Math.Atan2(zw, pp * (1 - e2w * norm / (norm + h)));
        }
        return new[] { lat2 * 180 / Math.PI, Math.Atan2(yw, xw) * 180 / Math.PI };
    }

    /// <summary>
    /// Height is taken as zero, so the point lies on the ellipsoid surface.
    /// </summary>
    private static double[] Ecef(double lat, double lon, double e2)
    {
        double n = A / Math.Sqrt(1 - e2 * Math.Sin(lat) * Math.Sin(lat));
        return new[] { n * Math.Cos(lat) * Math.Cos(lon), n * Math.Cos(lat) * Math.Sin(lon), n * (1 - e2) * Math.Sin(lat) };
    }
}
