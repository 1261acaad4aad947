using System;
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using YandexMapKit.Maui.CoreMaps.Primitives;

namespace YandexMapKit.Maui.CoreMaps.Core;

/// <summary>
/// The map as its handler sees it: the properties the mappers read, the commands the handler runs
/// and the callbacks it raises.
/// </summary>
public interface IMap : IView
{
	bool IsClusteringEnabled { get; }
	double ClusterRadius { get; }
	int ClusterMinZoom { get; }
	/// <summary>
	/// Gives the PNG bytes of the icon for a cluster of the given size, or null for the default icon.
	/// </summary>
	Func<int, byte[]?>? ClusterIconFactory { get; }
	Thickness ViewportPadding { get; }
	MapType MapType { get; }
	bool IsShowingUser { get; }
	bool IsScrollEnabled { get; }
	bool IsRotateEnabled { get; }
	bool IsZoomEnabled { get; }
	bool IsTiltEnabled { get; }
	bool IsTrafficEnabled { get; }
	bool IsNightModeEnabled { get; }
	ObservableCollection<IMapPin> Pins { get; }
	ImageSource? UserIcon { get; }
	ImageSource? UserArrowIcon { get; }
	Color? AccuracyCircleColor { get; }
	/// <summary>
	/// Set by the handler after each finished camera move.
	/// </summary>
	MapSpan? VisibleRegion { get; set; }

	void MoveToRegion(MapSpan span);
	void FocusOn(Location location);
	void ZoomBy(double zoom);

	void Tapped(Location location);
	void LongTapped(Location location);
	void PinTapped(IMapPin pin);
}
