using Microsoft.Maui.Devices.Sensors;

namespace YandexMapKit.Maui.CoreMaps.Primitives;

/// <summary>
/// A region of the map: its center and its extent in degrees of latitude and longitude.
/// </summary>
public record MapSpan(Location Center, double LatitudeDegrees, double LongitudeDegrees);
