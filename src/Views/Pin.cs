using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using YandexMapKit.Maui.CoreMaps.Core;

namespace YandexMapKit.Maui.Views;

/// <summary>
/// A pin on the map. A change of a bindable property raises PropertyChanged, which the handler
/// follows to move, re-icon or re-cluster the pin's placemark.
/// </summary>
public class Pin : BindableObject, IMapPin
{
	public static readonly BindableProperty LocationProperty =
		BindableProperty.Create(nameof(Location), typeof(Location), typeof(Pin));
	public static readonly BindableProperty IconProperty =
		BindableProperty.Create(nameof(Icon), typeof(ImageSource), typeof(Pin));
	public static readonly BindableProperty IsClusteringEnabledProperty =
		BindableProperty.Create(nameof(IsClusteringEnabled), typeof(bool), typeof(Pin), true);

	public Location? Location { get => (Location?)GetValue(LocationProperty); set => SetValue(LocationProperty, value); }
	public ImageSource? Icon { get => (ImageSource?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
	/// <summary>
	/// False keeps this pin out of clusters even when the map clusters its pins.
	/// </summary>
	public bool IsClusteringEnabled { get => (bool)GetValue(IsClusteringEnabledProperty); set => SetValue(IsClusteringEnabledProperty, value); }
	/// <summary>
	/// A plain property: the handler sets and clears it, and a change must not come back to the
	/// handler as a pin update.
	/// </summary>
	public object? MarkerId { get; set; }

	public event EventHandler? MarkerClicked;

	public void SendMarkerClick() => MarkerClicked?.Invoke(this, EventArgs.Empty);
}
