/*
 * Holds the map's settings as bindable properties that a handler reads through IMap, and carries
 * calls both ways between app code and that handler. Camera commands go out through Handler.Invoke
 * under IMap's method names. The handler calls back through the explicit IMap members, which raise
 * the public events, and it writes VisibleRegion after camera moves. A cluster tap makes a round
 * trip: SendClusterTapped raises ClusterTapped and returns the subscribers' Handled flag to the
 * handler. Pins is a per-map collection of IMapPin, which Pin implements.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using YandexMapKit.Maui.CoreMaps.Core;
using YandexMapKit.Maui.CoreMaps.Primitives;

namespace YandexMapKit.Maui.Views;

/// <summary>
/// The map control. Every property is bindable, so that a change reaches the handler's mapper, and
/// the commands are handed to the handler.
/// </summary>
public class Map : View, IMap
{
	public static readonly BindableProperty IsClusteringEnabledProperty = Create(nameof(IsClusteringEnabled), false);
	public static readonly BindableProperty ClusterRadiusProperty = Create(nameof(ClusterRadius), 60.0);
	public static readonly BindableProperty ClusterMinZoomProperty = Create(nameof(ClusterMinZoom), 18);
	/// <summary>
	/// The factory receives the cluster size, say 3 for three pins; a null factory or a null result
	/// means the default icon.
	/// </summary>
	public static readonly BindableProperty ClusterIconFactoryProperty = Create<Func<int, byte[]?>?>(nameof(ClusterIconFactory), null);
	/// <summary>
	/// default(Thickness) is zero on every side, so the viewport starts unpadded.
	/// </summary>
	public static readonly BindableProperty ViewportPaddingProperty = Create(nameof(ViewportPadding), default(Thickness));
	public static readonly BindableProperty MapTypeProperty = Create(nameof(MapType), MapType.Street);
	public static readonly BindableProperty IsShowingUserProperty = Create(nameof(IsShowingUser), false);
	public static readonly BindableProperty IsScrollEnabledProperty = Create(nameof(IsScrollEnabled), true);
	public static readonly BindableProperty IsRotateEnabledProperty = Create(nameof(IsRotateEnabled), true);
	public static readonly BindableProperty IsZoomEnabledProperty = Create(nameof(IsZoomEnabled), true);
	public static readonly BindableProperty IsTiltEnabledProperty = Create(nameof(IsTiltEnabled), true);
	public static readonly BindableProperty IsTrafficEnabledProperty = Create(nameof(IsTrafficEnabled), false);
	public static readonly BindableProperty IsNightModeEnabledProperty = Create(nameof(IsNightModeEnabled), false);
	/// <summary>
	/// defaultValueCreator gives each Map its own collection; a plain defaultValue would be one
	/// instance shared by every Map.
	/// </summary>
	public static readonly BindableProperty PinsProperty = BindableProperty.Create(nameof(Pins),
		typeof(ObservableCollection<IMapPin>), typeof(Map), defaultValueCreator: _ => new ObservableCollection<IMapPin>());
	public static readonly BindableProperty UserIconProperty = Create<ImageSource?>(nameof(UserIcon), null);
	public static readonly BindableProperty UserArrowIconProperty = Create<ImageSource?>(nameof(UserArrowIcon), null);
	public static readonly BindableProperty AccuracyCircleColorProperty = Create<Color?>(nameof(AccuracyCircleColor), null);
	/// <summary>
	/// Null until the handler reports a finished camera move, so a caller can wait for it to turn
	/// non-null.
	/// </summary>
	public static readonly BindableProperty VisibleRegionProperty = Create<MapSpan?>(nameof(VisibleRegion), null);

	/// <summary>
	/// T sets the property's type from the default, so a null default needs an explicit type
	/// argument, as in Create&lt;MapSpan?&gt;(..., null).
	/// </summary>
	static BindableProperty Create<T>(string name, T defaultValue) =>
		BindableProperty.Create(name, typeof(T), typeof(Map), defaultValue);

	/// <summary>
	/// Each getter casts what GetValue holds to the type registered for that property, so values
	/// set through these properties always cast back.
	/// </summary>
	public bool IsClusteringEnabled { get => (bool)GetValue(IsClusteringEnabledProperty); set => SetValue(IsClusteringEnabledProperty, value); }
	public double ClusterRadius { get => (double)GetValue(ClusterRadiusProperty); set => SetValue(ClusterRadiusProperty, value); }
	public int ClusterMinZoom { get => (int)GetValue(ClusterMinZoomProperty); set => SetValue(ClusterMinZoomProperty, value); }
	public Func<int, byte[]?>? ClusterIconFactory { get => (Func<int, byte[]?>?)GetValue(ClusterIconFactoryProperty); set => SetValue(ClusterIconFactoryProperty, value); }
	public Thickness ViewportPadding { get => (Thickness)GetValue(ViewportPaddingProperty); set => SetValue(ViewportPaddingProperty, value); }
	public MapType MapType { get => (MapType)GetValue(MapTypeProperty); set => SetValue(MapTypeProperty, value); }
	public bool IsShowingUser { get => (bool)GetValue(IsShowingUserProperty); set => SetValue(IsShowingUserProperty, value); }
	public bool IsScrollEnabled { get => (bool)GetValue(IsScrollEnabledProperty); set => SetValue(IsScrollEnabledProperty, value); }
	public bool IsRotateEnabled { get => (bool)GetValue(IsRotateEnabledProperty); set => SetValue(IsRotateEnabledProperty, value); }
	public bool IsZoomEnabled { get => (bool)GetValue(IsZoomEnabledProperty); set => SetValue(IsZoomEnabledProperty, value); }
	public bool IsTiltEnabled { get => (bool)GetValue(IsTiltEnabledProperty); set => SetValue(IsTiltEnabledProperty, value); }
	public bool IsTrafficEnabled { get => (bool)GetValue(IsTrafficEnabledProperty); set => SetValue(IsTrafficEnabledProperty, value); }
	public bool IsNightModeEnabled { get => (bool)GetValue(IsNightModeEnabledProperty); set => SetValue(IsNightModeEnabledProperty, value); }
	public ObservableCollection<IMapPin> Pins { get => (ObservableCollection<IMapPin>)GetValue(PinsProperty); set => SetValue(PinsProperty, value); }
	public ImageSource? UserIcon { get => (ImageSource?)GetValue(UserIconProperty); set => SetValue(UserIconProperty, value); }
	public ImageSource? UserArrowIcon { get => (ImageSource?)GetValue(UserArrowIconProperty); set => SetValue(UserArrowIconProperty, value); }
	public Color? AccuracyCircleColor { get => (Color?)GetValue(AccuracyCircleColorProperty); set => SetValue(AccuracyCircleColorProperty, value); }
	public MapSpan? VisibleRegion { get => (MapSpan?)GetValue(VisibleRegionProperty); set => SetValue(VisibleRegionProperty, value); }

	/// <summary>
	/// Tapped, LongTapped and PinTapped are raised only through the explicit IMap methods below,
	/// which the handler calls; Map exposes no public way to raise them.
	/// </summary>
	public event EventHandler<Location>? Tapped;
	public event EventHandler<Location>? LongTapped;
	public event EventHandler<IMapPin>? PinTapped;
	/// <summary>
	/// Raised by SendClusterTapped, the one event whose subscribers answer back, through Handled.
	/// </summary>
	public event EventHandler<ClusterTappedEventArgs>? ClusterTapped;

	/// <summary>
	/// With no handler attached, Handler is null and the command is dropped, not queued, so a
	/// handler must exist before the camera is moved.
	/// </summary>
	public void MoveToRegion(MapSpan span) => Handler?.Invoke(nameof(IMap.MoveToRegion), span);

	public void FocusOn(Location location) => Handler?.Invoke(nameof(IMap.FocusOn), location);

	public void ZoomBy(double zoom) => Handler?.Invoke(nameof(IMap.ZoomBy), zoom);

	void IMap.Tapped(Location location) => Tapped?.Invoke(this, location);

	void IMap.LongTapped(Location location) => LongTapped?.Invoke(this, location);

	void IMap.PinTapped(IMapPin pin) => PinTapped?.Invoke(this, pin);

	/// <summary>
	/// Raises ClusterTapped and tells whether a subscriber marked the tap handled; when none did,
	/// the handler moves the camera to fit the cluster's pins.
	/// </summary>
	public bool SendClusterTapped(IReadOnlyList<IMapPin> pins)
	{
		// A fresh args object per tap starts with Handled false.
		var args = new ClusterTappedEventArgs(pins);
		ClusterTapped?.Invoke(this, args);
		// All subscribers share one args object, so the last value written to Handled wins; with
		// no subscriber the result is false.
		return args.Handled;
	}
}

/// <summary>
/// Carries the tapped cluster's pins to subscribers and takes back Handled.
/// </summary>
public class ClusterTappedEventArgs(IReadOnlyList<IMapPin> pins) : EventArgs
{
	public IReadOnlyList<IMapPin> Pins { get; } = pins;
	public bool Handled { get; set; }
}
