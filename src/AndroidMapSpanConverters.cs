using Android.Views;
using Com.Yandex.Mapkit.Geometry;
using Com.Yandex.Mapkit.Map;
using Microsoft.Maui.Devices.Sensors;
using YandexMapKit.Maui.CoreMaps.Primitives;

namespace YandexMapKit.Maui;

/// <summary>
/// Yandex-specific zoom math. Kept separate from MapSpan so core stays
/// free of the Yandex SDK and so the zoom formula lives
/// in exactly one place.
/// </summary>
public static class AndroidMapSpanConverters
{
    /// <summary>
    /// Computes the zoom level for a span:
    ///   zoom = log2(EarthCircumference * cos(latRad) / (groundResolution * textureSize))
    ///   groundResolution = max( geoWidthMeters / max(1, viewWidthPx),
    ///                           geoHeightMeters / max(1, viewHeightPx) )
    /// 
    /// Callers pass the map view's dimensions in pixels.
    /// </summary>
    public static double ComputeZoom(MapSpan span, double widthPx, double heightPx)
    {
        var latRad = span.Center.Latitude * System.Math.PI / 180.0;
        var earthCircumference = 2 * System.Math.PI * 6371000.0;
        // Width shrinks with cos(latitude) because meridians converge; at latitude 60 a degree of
        // longitude spans half its equatorial length.
        var geoWidthM = earthCircumference * System.Math.Cos(latRad) * (span.LongitudeDegrees / 360.0);
        var geoHeightM = earthCircumference * (span.LatitudeDegrees / 360.0);
        // Taking the coarser of the two axis resolutions keeps the whole span visible,
        // letterboxing the other axis; a size of 0 px is treated as 1 to avoid dividing by zero.
        var groundResolution = System.Math.Max(geoWidthM / System.Math.Max(1, widthPx),
                                               geoHeightM / System.Math.Max(1, heightPx));
        // 256 is the tile edge in pixels; the result is clamped to 2..20, so a tiny or huge span
        // does not round-trip exactly through FromCenterZoom.
        return System.Math.Clamp(System.Math.Log(earthCircumference * System.Math.Cos(latRad)
                                                 / (groundResolution * 256.0), 2.0), 2.0, 20.0);
    }

    /// <summary>
    /// Inverse of ComputeZoom: given a camera center + zoom + viewport
    /// dimensions (in PX), build the inclusive MapSpan covering that viewport.
    /// </summary>
    public static MapSpan FromCenterZoom(Location center, double zoom, double widthPx, double heightPx)
    {
        var latRad = center.Latitude * System.Math.PI / 180.0;
        // Inverse of the zoom formula: metres per pixel halve with each zoom step.
        var groundResolution = System.Math.Cos(latRad) * 2 * System.Math.PI * 6371000.0
                               / (256.0 * System.Math.Pow(2.0, zoom));
        var geoWidthM = groundResolution * System.Math.Max(1, widthPx);
        var geoHeightM = groundResolution * System.Math.Max(1, heightPx);
        var latDeg = geoHeightM / (2 * System.Math.PI * 6371000.0) * 360.0;
        // Dividing by cos(latitude) turns metres back into longitude degrees; near a pole cos
        // approaches zero and the degrees grow without bound.
        var lonDeg = geoWidthM / (6371000.0 * 2 * System.Math.PI * System.Math.Cos(latRad)) * 360.0;
        return new MapSpan(center, latDeg, lonDeg);
    }

    /// <summary>
    /// Falls back to the measured size before layout gives Width/Height, and never returns less
    /// than 1 so callers can divide safely.
    /// </summary>
    public static (int widthPx, int heightPx) GetViewSizePx(View? v) =>
        (System.Math.Max(1, v?.Width > 0 ? v.Width : (v?.MeasuredWidth ?? 0)),
         System.Math.Max(1, v?.Height > 0 ? v.Height : (v?.MeasuredHeight ?? 0)));

    public static CameraPosition ToCameraPosition(MapSpan span, View? mapView)
    {
        var (w, h) = GetViewSizePx(mapView);
        var zoom = ComputeZoom(span, w, h);
        return new CameraPosition(
            new Point(span.Center.Latitude, span.Center.Longitude),
            (float)zoom, 0f, 0f);
    }

    public static MapSpan FromCamera(CameraPosition camera, View? mapView)
    {
        var (w, h) = GetViewSizePx(mapView);
        return FromCenterZoom(
            new Location(camera.Target.Latitude, camera.Target.Longitude),
            camera.Zoom, w, h);
    }
}
