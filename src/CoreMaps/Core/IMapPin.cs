using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;

namespace YandexMapKit.Maui.CoreMaps.Core;

public interface IMapPin
{
	/// <summary>
	/// A pin without a location is not placed on the map.
	/// </summary>
	Location? Location { get; }
	ImageSource? Icon { get; }
	/// <summary>
	/// The native placemark, set and cleared by the handler.
	/// </summary>
	object? MarkerId { get; set; }

	void SendMarkerClick();
}
