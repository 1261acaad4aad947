/*
 * Map styles a Map can show; a new Map starts on Street.
 */
namespace YandexMapKit.Maui.CoreMaps.Primitives;

public enum MapType
{
	Street,
	Satellite,
	Hybrid
}
