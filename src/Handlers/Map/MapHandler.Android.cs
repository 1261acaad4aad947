/*
 * Mirrors a cross-platform map control onto the native MapKit MapView on Android. Connecting
 * starts MapKit, creates the cluster collection and registers input, object-tap, camera,
 * user-location and cluster listeners through Java weak references; disconnecting removes
 * placemarks, the cluster collection and those listeners again. Pins from the observable Pins
 * collection become native placemarks tracked in _pinsMap, and collection or pin property changes
 * are replayed on the main thread, where they are dropped if _pinsGeneration moved on after they
 * were queued. Camera commands wait in _pendingCameraAction until ApplyViewport finds a usable
 * size, and cluster recalculation is coalesced into one dispatcher call per burst of changes.
 */
using Android.Graphics.Drawables;
using Android.Graphics;
using Java.Lang.Ref;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;
using YandexMapKit.Maui.CoreMaps.Core;
using YandexMapKit.Maui.CoreMaps.Primitives;
using Com.Yandex.Mapkit;
using Com.Yandex.Mapkit.Geometry;
using Com.Yandex.Mapkit.Layers;
using Com.Yandex.Mapkit.Map;
using Com.Yandex.Mapkit.Mapview;
using Com.Yandex.Mapkit.User_location;
using Com.Yandex.Runtime.Image;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using System.ComponentModel;
using Com.Yandex.Runtime;
using View = Android.Views.View;
using WeakReference = Java.Lang.Ref.WeakReference;
using Point = Com.Yandex.Mapkit.Geometry.Point;
using Animation = Com.Yandex.Mapkit.Animation;
using IMap = YandexMapKit.Maui.CoreMaps.Core.IMap;
using Microsoft.Extensions.Logging;

namespace YandexMapKit.Maui.Handlers.Map;

public partial class MapHandler
	: ViewHandler<IMap, MapView>, IMapHandler
{
	/// <summary>
	/// Weak references are what MapKit receives; the listener fields below hold the strong
	/// references that keep each listener reachable while it is registered.
	/// </summary>
	WeakReference? _inputReference;
	WeakReference? _tapReference;
	WeakReference? _cameraReference;
	WeakReference? _userReference;
	IUserLocationLayer? _userLocationLayer;

	/// <summary>
	/// Maps each native placemark to its pin; lookups by pin scan the values, and PlatformAddPin
	/// refuses a pin already present, so each pin has at most one placemark.
	/// </summary>
	readonly Dictionary<IPlacemarkMapObject, IMapPin> _pinsMap = new();

	TapListener? _objectTapListener;
	CameraListener? _cameraListener;
	InputListener? _inputListener;
	UserLocationListener? _userLocationListener;

	ObservableCollection<IMapPin>? _observablePins;
	/// <summary>
	/// Pins whose PropertyChanged is hooked, compared by reference so two pins that compare equal
	/// are still tracked separately.
	/// </summary>
	readonly HashSet<IMapPin> _subscribedPins = new(ReferenceEqualityComparer.Instance);
	/// <summary>
	/// Placemarks that live in the clusterized collection instead of directly in MapObjects;
	/// removal uses this set to pick the right container.
	/// </summary>
	readonly HashSet<IPlacemarkMapObject> _clusteredMarkers = [];
	/// <summary>
	/// Per-placemark counter bumped on every icon request, so a slow earlier load cannot overwrite
	/// a newer icon.
	/// </summary>
	readonly Dictionary<IPlacemarkMapObject, long> _iconRevisions = [];
	/// <summary>
	/// Incremented by DetachPins; queued callbacks capture it and return early if it changed,
	/// discarding events from a collection that is no longer attached.
	/// </summary>
	int _pinsGeneration;
	/// <summary>
	/// True while a cluster refresh is queued, so further requests in the same burst add no second
	/// refresh.
	/// </summary>
	bool _clusterRefreshPending;
	WeakReference? _clusterReference;
	IClusterizedPlacemarkCollection? _clusters;
	ClusterListener? _clusterListener;
	/// <summary>
	/// True between ConnectInteraction and DisconnectInteraction; pin, viewport, camera and cluster
	/// work check it so nothing touches the map after disconnect.
	/// </summary>
	bool _interactionConnected;
	/// <summary>
	/// Holds one deferred camera command; a later deferral replaces an earlier one, so only the
	/// most recent request runs.
	/// </summary>
	Action? _pendingCameraAction;

	protected override MapView CreatePlatformView()
	{
		var activity = Platform.CurrentActivity;

		// MapKit is started before the view is constructed from the current activity.
		MapKitFactory.Instance?.OnStart();

		return new MapView(activity!);
	}

	protected override void ConnectHandler(MapView platformView)
	{
		base.ConnectHandler(platformView);
		// The cluster collection and viewport hooks are set up before the check below, so they
		// exist even when the remaining wiring is skipped.
		ConnectInteraction();

		// Returning here leaves _userLocationLayer null and registers no input, tap or camera
		// listeners.
		if (MapKitFactory.Instance is null || platformView.MapWindow is null)
			return;

		MapKitFactory.Instance.OnStart();
		platformView.OnStart();

		_userLocationLayer = MapKitFactory.Instance.CreateUserLocationLayer(platformView.MapWindow!);
		_userLocationListener = new UserLocationListener(OnUserLocationAdded);
		_userReference = new WeakReference(_userLocationListener);

		_userLocationLayer.SetObjectListener(_userReference);

		_inputListener = new InputListener(OnTap, OnLongTap);
		_objectTapListener = new TapListener(OnPlacemarkClicked);
		_cameraListener = new CameraListener(OnCameraPositionChanged);

		_inputReference = new WeakReference(_inputListener);
		_tapReference = new WeakReference(_objectTapListener);
		_cameraReference = new WeakReference(_cameraListener);

		platformView.MapWindow.Map.AddInputListener(_inputReference);
		platformView.MapWindow.Map.MapObjects.AddTapListener(_tapReference);
		platformView.MapWindow.Map.AddCameraListener(_cameraReference);
	}

	/// <summary>
	/// Pins are detached first so queued collection events are invalidated, then placemarks and the
	/// cluster collection are removed before the view and MapKit are stopped.
	/// </summary>
	protected override void DisconnectHandler(MapView platformView)
	{
		DetachPins();
		DisconnectInteraction(platformView);

		platformView.OnStop();
		MapKitFactory.Instance?.OnStop();

		_userLocationLayer?.SetObjectListener(null);
		_userLocationLayer = null;

		// The weak references are unregistered from the map below and only then disposed.
		_pinsMap.Clear();

		if (platformView.MapWindow is not null)
		{
			platformView.MapWindow.Map.RemoveInputListener(_inputReference);
			platformView.MapWindow.Map.MapObjects.RemoveTapListener(_tapReference);
			platformView.MapWindow.Map.RemoveCameraListener(_cameraReference);
		}

		_inputReference?.Dispose();
		_tapReference?.Dispose();
		_cameraReference?.Dispose();
		_userReference?.Dispose();

		base.DisconnectHandler(platformView);
	}

	/// <summary>
	/// Runs when MapKit adds the user-location view. Each custom icon loads asynchronously; the
	/// continuation may run off the UI thread, so SetIcon is posted to the main thread, and a
	/// failed or null load keeps the default icon.
	/// </summary>
	void OnUserLocationAdded(IUserLocationView view)
	{
		if (MauiContext is null) return;

		// Set custom Pin Icon for the user's location
		if (VirtualView.UserIcon is not null)
		{
			GetImageProvider(VirtualView.UserIcon, MauiContext)
				.ContinueWith(task =>
				{
					if (!task.IsCompletedSuccessfully || task.Result is null)
					{
						return;
					}

					MainThread.BeginInvokeOnMainThread(() =>
					{
						view.Pin.SetIcon(task.Result);
					});
				}, TaskContinuationOptions.AttachedToParent);
		}

		// Set custom Arrow Icon for the user's heading/direction
		if (VirtualView.UserArrowIcon is not null)
		{
			GetImageProvider(VirtualView.UserArrowIcon, MauiContext)
				.ContinueWith(task =>
				{
					if (!task.IsCompletedSuccessfully || task.Result is null)
					{
						return;
					}

					MainThread.BeginInvokeOnMainThread(() =>
					{
						view.Arrow.SetIcon(task.Result);
					});
				}, TaskContinuationOptions.AttachedToParent);
		}

		// Set custom color for the Accuracy Circle
		if (VirtualView.AccuracyCircleColor is not null)
		{
			// ToPlatform yields an Android color whose int cast is the packed ARGB value FillColor
			// expects.
			view.AccuracyCircle.FillColor = (int)VirtualView.AccuracyCircleColor.ToPlatform();
		}
	}

	void OnTap(Point point)
	{
		VirtualView.Tapped(new Location(point.Latitude, point.Longitude));
	}

	void OnLongTap(Point point)
	{
		VirtualView.LongTapped(new Location(point.Latitude, point.Longitude));
	}

	void OnPlacemarkClicked(IPlacemarkMapObject placemark)
	{
		if (_pinsMap.TryGetValue(placemark, out var pin))
		{
			pin.SendMarkerClick();
			VirtualView.PinTapped(pin);
		}
	}

	void OnCameraPositionChanged(CameraPosition cameraPosition, bool finished)
	{
		// Only finished camera moves update VisibleRegion, so intermediate animation frames are
		// ignored.
		if (!finished)
			return;

		// Posting defers the read to the UI thread; the handler may disconnect before it runs,
		// hence the re-check.
		PlatformView.Post(() =>
		{
			if (!_interactionConnected)
				return;

			var region = PlatformView.MapWindow!.Map.VisibleRegion;
			// All four corners are used because a rotated camera makes the visible region not
			// axis-aligned.
			var span = SpanFromCorners(new[]
			{
				region.TopLeft, region.TopRight, region.BottomLeft, region.BottomRight
			});
			VirtualView.VisibleRegion = span;
		});
	}

	/// <summary>
	/// Map types without a case leave the native type unchanged.
	/// </summary>
	public static void MapMapType(IMapHandler handler, IMap map)
	{
		switch (map.MapType)
		{
			case CoreMaps.Primitives.MapType.Street:
				handler.PlatformView.MapWindow.Map.MapType = Com.Yandex.Mapkit.Map.MapType.VectorMap;
				break;
			case CoreMaps.Primitives.MapType.Satellite:
				handler.PlatformView.MapWindow.Map.MapType = Com.Yandex.Mapkit.Map.MapType.Satellite;
				break;
			case CoreMaps.Primitives.MapType.Hybrid:
				handler.PlatformView.MapWindow.Map.MapType = Com.Yandex.Mapkit.Map.MapType.Hybrid;
				break;
		}
	}

	public static void MapIsShowingUser(IMapHandler handler, IMap map)
	{
		var platformHandler = (MapHandler)handler;
		// Depends on ConnectHandler having created the user-location layer.
		platformHandler._userLocationLayer!.Visible = map.IsShowingUser;
	}

	public static void MapIsTrafficEnabled(IMapHandler handler, IMap map)
	{
		// Nothing here for Android.
	}

	public static void MapIsScrollEnabled(IMapHandler handler, IMap map)
	{
		if (handler.PlatformView.MapWindow is not null)
		{
			handler.PlatformView.MapWindow.Map.ScrollGesturesEnabled =
				map.IsScrollEnabled;
		}
	}

	public static void MapIsRotateEnabled(IMapHandler handler, IMap map)
	{
		if (handler.PlatformView.MapWindow is not null)
		{
			handler.PlatformView.MapWindow.Map.RotateGesturesEnabled =
				map.IsRotateEnabled;
		}
	}

	public static void MapIsZoomEnabled(IMapHandler handler, IMap map)
	{
		if (handler.PlatformView.MapWindow is not null)
		{
			handler.PlatformView.MapWindow.Map.ZoomGesturesEnabled =
				map.IsZoomEnabled;
		}
	}

	public static void MapIsTiltEnabled(IMapHandler handler, IMap map)
	{
		if (handler.PlatformView.MapWindow is not null)
		{
			handler.PlatformView.MapWindow.Map.TiltGesturesEnabled =
				map.IsTiltEnabled;
		}
	}

	public static void MapIsNightModeEnabled(IMapHandler handler, IMap map)
	{
		if (handler.PlatformView.MapWindow is not null)
		{
			handler.PlatformView.MapWindow.Map.NightModeEnabled =
				map.IsNightModeEnabled;
		}
	}

	public static void MapUserIcon(IMapHandler handler, IMap map)
	{
		// Will be set when the user location added.
	}

	/// <summary>
	/// Converts a center and span into two opposite corners, clamping latitude to [-90, 90] but
	/// leaving longitude unwrapped. Example: center (10, 20) with 4 by 6 degrees gives corners (8,
	/// 17) and (12, 23), which FitLocations then frames.
	/// </summary>
	public static void MapMoveToRegion(IMapHandler handler, IMap map, object? arg)
	{
		if (arg is not MapSpan span)
			return;

		var platformHandler = (MapHandler)handler;

		platformHandler.FitLocations(new[]
		{
			new Location(
				Math.Clamp(span.Center.Latitude - span.LatitudeDegrees / 2, -90, 90),
				span.Center.Longitude - span.LongitudeDegrees / 2),
			new Location(
				Math.Clamp(span.Center.Latitude + span.LatitudeDegrees / 2, -90, 90),
				span.Center.Longitude + span.LongitudeDegrees / 2)
		});
	}

	/// <summary>
	/// Resolves the source through the MAUI image pipeline and converts only Drawable results to a
	/// bitmap; returns null when no drawable comes back or the bitmap conversion fails.
	/// </summary>
	static async Task<ImageProvider?> GetImageProvider(ImageSource imageSource, IMauiContext mauiContext)
	{
		var platformImage = await imageSource.GetPlatformImageAsync(mauiContext);

		if (platformImage?.Value is not Drawable drawable) return null;

		var bitmap = Helpers.DrawableToBitmap(drawable);

		return bitmap is null ? null : ImageProvider.FromBitmap(bitmap);
	}

	/// <summary>
	/// Does nothing when Pins is null or the same collection instance is already attached;
	/// otherwise unhooks the old one, hooks every pin and rebuilds all placemarks.
	/// </summary>
	void AttachPins(IMap map)
	{
		var pins = map.Pins;
		if (pins is null)
			return;

		if (ReferenceEquals(_observablePins, pins))
			return;

		DetachPins();

		_observablePins = pins;
		_observablePins.CollectionChanged += OnPinsCollectionChanged;

		foreach (var pin in _observablePins)
		{
			TrySubscribePin(pin);
		}

		ResyncAllPins();
	}

	/// <summary>
	/// Bumping the generation invalidates callbacks already queued for the old collection, and
	/// resetting the pending flag lets the next attach schedule a fresh refresh. Placemarks
	/// themselves stay on the map here.
	/// </summary>
	void DetachPins()
	{
		_pinsGeneration++;
		_clusterRefreshPending = false;

		if (_observablePins is not null)
		{
			_observablePins.CollectionChanged -= OnPinsCollectionChanged;
		}

		// Iterates a copy because TryUnsubscribePin removes from the set.
		foreach (var pin in _subscribedPins.ToArray())
		{
			TryUnsubscribePin(pin);
		}

		_observablePins = null;
	}

	void OnPinsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		// The generation is captured before hopping to the main thread so the check inside can
		// detect a detach in between.
		var generation = _pinsGeneration;

		MainThread.BeginInvokeOnMainThread(() =>
		{
			if (generation != _pinsGeneration)
				return;

			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					foreach (IMapPin pin in e.NewItems!)
					{
						TrySubscribePin(pin);
						PlatformAddPin(this, pin);
					}
					break;

				case NotifyCollectionChangedAction.Remove:
					foreach (IMapPin pin in e.OldItems!)
					{
						PlatformRemovePin(this, pin);
						TryUnsubscribePin(pin);
					}
					break;

				case NotifyCollectionChangedAction.Replace:
					foreach (IMapPin pin in e.OldItems!)
					{
						PlatformRemovePin(this, pin);
						TryUnsubscribePin(pin);
					}
					foreach (IMapPin pin in e.NewItems!)
					{
						TrySubscribePin(pin);
						PlatformAddPin(this, pin);
					}
					break;

				// Reset carries no item lists, so the sender, which is the collection itself, is
				// re-enumerated for its current contents. A Move action changes no placemarks and
				// only schedules a refresh.
				case NotifyCollectionChangedAction.Reset:
					foreach (var pin in _subscribedPins.ToArray())
					{
						TryUnsubscribePin(pin);
					}
					PlatformClearAllPins(this);
					if (sender is IEnumerable<IMapPin> newPins)
					{
						foreach (var pin in newPins)
						{
							TrySubscribePin(pin);
							PlatformAddPin(this, pin);
						}
					}
					break;
			}

			ScheduleClusterRefresh();
		});
	}

	/// <summary>
	/// Every pin is recorded, but only Views.Pin instances expose PropertyChanged and get hooked.
	/// </summary>
	void TrySubscribePin(IMapPin pin)
	{
		if (_subscribedPins.Add(pin))
		{
			if (pin is Views.Pin nativePin)
				nativePin.PropertyChanged += OnPinPropertyChanged;
		}
	}

	void TryUnsubscribePin(IMapPin pin)
	{
		if (_subscribedPins.Remove(pin))
		{
			if (pin is Views.Pin nativePin)
				nativePin.PropertyChanged -= OnPinPropertyChanged;
		}
	}

	void OnPinPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (sender is not Views.Pin pin)
			return;

		var generation = _pinsGeneration;

		MainThread.BeginInvokeOnMainThread(() =>
		{
			// The membership check drops events from pins removed after the event was queued.
			if (generation != _pinsGeneration || !_subscribedPins.Contains(pin))
				return;

			if (e.PropertyName == nameof(Views.Pin.IsClusteringEnabled))
			{
				// The backing collection differs per pin, so move between collections.
				PlatformRemovePin(this, pin);
				PlatformAddPin(this, pin);
			}
			else
			{
				PlatformUpdatePin(this, pin);
			}

			// Only position and clustering mode affect cluster layout; other property changes skip
			// the refresh.
			if (e.PropertyName is
				nameof(Views.Pin.Location) or
				nameof(Views.Pin.IsClusteringEnabled))
			{
				ScheduleClusterRefresh();
			}
		});
	}

	/// <summary>
	/// Full rebuild: removes every placemark and re-adds one per pin in the attached collection.
	/// </summary>
	void ResyncAllPins()
	{
		PlatformClearAllPins(this);

		if (_observablePins is null)
			return;

		foreach (var pin in _observablePins)
			PlatformAddPin(this, pin);

		ScheduleClusterRefresh();
	}

	// Batches cluster recalculation through the view's dispatcher.
	void ScheduleClusterRefresh()
	{
		// Without a Controls.View there is no dispatcher, so no refresh is scheduled.
		if (_clusterRefreshPending || VirtualView is not Microsoft.Maui.Controls.View view)
			return;

		_clusterRefreshPending = true;
		var generation = _pinsGeneration;

		view.Dispatcher.Dispatch(() =>
		{
			// A detach since queuing has already cleared the pending flag, so a stale callback
			// just exits.
			if (generation != _pinsGeneration)
				return;

			_clusterRefreshPending = false;
			RefreshClusters();
		});
	}

	/// <summary>
	/// Builds a span from the extreme latitudes and longitudes of the corners. The center longitude
	/// is wrapped into [-180, 180): corners at lat 10..20 and lon 30..50 give center (15, 40) with
	/// spans 10 and 20, while west 170 and east 190 give a center longitude of -180. Longitude span
	/// is capped at 360.
	/// </summary>
	static MapSpan SpanFromCorners(IEnumerable<Point> corners)
	{
		var points = corners.ToArray();
		var south = points.Min(static p => p.Latitude);
		var north = points.Max(static p => p.Latitude);
		var west = points.Min(static p => p.Longitude);
		var east = points.Max(static p => p.Longitude);
		var longitude = ((west + east) / 2 + 540) % 360 - 180;

		return new MapSpan(
			new Location((south + north) / 2, longitude),
			north - south,
			Math.Min(360, east - west));
	}

	/// <summary>
	/// Null when the virtual view is not a Views.Map; callers then fall back to defaults.
	/// </summary>
	Views.Map? InteractionMap => VirtualView as Views.Map;

	void ConnectInteraction()
	{
		// The flag is set before anything else so ApplyViewport below can succeed.
		_interactionConnected = true;
		_clusterListener = new ClusterListener(this);
		_clusterReference = new WeakReference(_clusterListener);
		_clusters = PlatformView.MapWindow!.Map.MapObjects.AddClusterizedPlacemarkCollection(_clusterReference);

		if (VirtualView is Microsoft.Maui.Controls.View view)
			view.SizeChanged += InteractionSizeChanged;
		PlatformView.LayoutChange += NativeLayoutChanged;
		ApplyViewport();
	}

	/// <summary>
	/// Clears the pending camera action and unhooks size events. Non-clustered placemarks are
	/// removed one by one; clustered ones go with the cluster collection. Every pin's MarkerId is
	/// cleared.
	/// </summary>
	void DisconnectInteraction(MapView platformView)
	{
		_interactionConnected = false;
		_pendingCameraAction = null;
		if (VirtualView is Microsoft.Maui.Controls.View view)
			view.SizeChanged -= InteractionSizeChanged;
		platformView.LayoutChange -= NativeLayoutChanged;

		if (platformView.MapWindow is not null)
		{
			foreach (var (marker, pin) in _pinsMap)
			{
				pin.MarkerId = null;
				if (!_clusteredMarkers.Contains(marker))
					platformView.MapWindow.Map.MapObjects.Remove(marker);
			}
		}

		_pinsMap.Clear();
		_clusteredMarkers.Clear();
		_iconRevisions.Clear();
		if (_clusters is not null && platformView.MapWindow is not null)
			platformView.MapWindow.Map.MapObjects.Remove(_clusters);
		_clusters = null;
		_clusterListener = null;
		_clusterReference?.Dispose();
		_clusterReference = null;
	}

	void NativeLayoutChanged(object? sender, View.LayoutChangeEventArgs args)
	{
		UpdateViewport();
	}

	void InteractionSizeChanged(object? sender, EventArgs args)
	{
		UpdateViewport();
	}

	/// <summary>
	/// Runs the deferred camera action only once the viewport is usable; the field is cleared
	/// before invoking so an action that defers itself again is kept.
	/// </summary>
	void UpdateViewport()
	{
		if (!ApplyViewport())
			return;
		var action = _pendingCameraAction;
		_pendingCameraAction = null;
		action?.Invoke();
	}

	/// <summary>
	/// Converts padding from device-independent units to pixels and sets FocusRect to the padded
	/// area. Example: a 1080x1920 px window, density 2.5 and padding 10 on all sides give a rect
	/// from (25, 25) to (1055, 1895). Returns false when the padded area is empty or inverted;
	/// default padding clears FocusRect instead.
	/// </summary>
	bool ApplyViewport()
	{
		if (!_interactionConnected || PlatformView.MapWindow is null)
			return false;

		var window = PlatformView.MapWindow;
		var padding = InteractionMap?.ViewportPadding ?? default;
		var density = PlatformView.Resources!.DisplayMetrics!.Density;
		var width = window.Width() - padding.Right * density;
		var height = window.Height() - padding.Bottom * density;
		if (width <= padding.Left * density || height <= padding.Top * density)
			return false;

		window.FocusPoint = null;
		window.FocusRect = padding == default
			? null
			: new ScreenRect(
				new ScreenPoint((float)(padding.Left * density), (float)(padding.Top * density)),
				new ScreenPoint((float)width, (float)height));

		return true;
	}

	public static void MapViewportPadding(IMapHandler handler, IMap map) =>
		((MapHandler)handler).UpdateViewport();

	/// <summary>
	/// Clustering mode decides which container each placemark lives in, so every clustering setting
	/// triggers a full rebuild, which also schedules a cluster refresh.
	/// </summary>
	public static void MapClustering(IMapHandler handler, IMap map)
	{
		var platformHandler = (MapHandler)handler;
		if (platformHandler._interactionConnected)
			platformHandler.ResyncAllPins();
	}

	void RefreshClusters()
	{
		if (!_interactionConnected)
			return;

		// Radius 60 and minimum zoom 18 apply when the virtual view is not a Views.Map.
		_clusters?.ClusterPlacemarks(
			InteractionMap?.ClusterRadius ?? 60,
			InteractionMap?.ClusterMinZoom ?? 18);
	}

	public static void PlatformAddPin(IMapHandler handler, IMapPin pin)
	{
		var platformHandler = (MapHandler)handler;
		// Skipped when disconnected, when the pin has no location, or when the pin already has a
		// placemark.
		if (!platformHandler._interactionConnected || pin.Location is null ||
			platformHandler._pinsMap.Values.Any(p => ReferenceEquals(p, pin)))
			return;

		// Clustering needs the map-level setting on and the pin not opting out; pins that are not
		// Views.Pin follow the map setting.
		var clustering = platformHandler.InteractionMap?.IsClusteringEnabled == true &&
			pin is not Views.Pin { IsClusteringEnabled: false };

		var marker = clustering
			? platformHandler._clusters!.AddPlacemark()
			: platformHandler.PlatformView.MapWindow!.Map.MapObjects.AddPlacemark();
		marker.Geometry = new Point(pin.Location.Latitude, pin.Location.Longitude);
		if (clustering)
			platformHandler._clusteredMarkers.Add(marker);
		platformHandler._pinsMap.Add(marker, pin);
		pin.MarkerId = marker;

		platformHandler.UpdatePinIcon(marker, pin);
	}

	/// <summary>
	/// A null location removes the placemark, an unknown pin is added, and otherwise the existing
	/// placemark is moved and its icon reloaded.
	/// </summary>
	public static void PlatformUpdatePin(IMapHandler handler, IMapPin pin)
	{
		var platformHandler = (MapHandler)handler;
		var marker = platformHandler._pinsMap.FirstOrDefault(kvp => kvp.Value == pin).Key;

		if (pin.Location is null)
		{
			PlatformRemovePin(handler, pin);
			return;
		}

		if (marker is null)
		{
			PlatformAddPin(handler, pin);
			return;
		}

		marker.Geometry = new Point(pin.Location.Latitude, pin.Location.Longitude);

		platformHandler.UpdatePinIcon(marker, pin);
	}

	/// <summary>
	/// The revision is bumped even when no icon is set, so a load still in flight for an older icon
	/// is discarded. Example: load 1 starts, the icon changes and load 2 starts; when load 1
	/// finishes the stored revision is 2, so it is ignored. Exceptions are caught here because an
	/// async void method has no caller to receive them.
	/// </summary>
	async void UpdatePinIcon(IPlacemarkMapObject marker, IMapPin pin)
	{
		var revision = _iconRevisions.GetValueOrDefault(marker) + 1;
		_iconRevisions[marker] = revision;

		if (MauiContext is null || pin.Icon is null)
			return;

		try
		{
			var icon = await GetImageProvider(pin.Icon, MauiContext);

			// Ignore stale results if the pin changed icon (or was removed) while
			// the image was loading.
			if (_interactionConnected
				&& _pinsMap.ContainsKey(marker)
				&& _iconRevisions.GetValueOrDefault(marker) == revision
				&& icon is not null)
			{
				marker.SetIcon(icon);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exc)
		{
			(MauiContext?.Services.GetService(typeof(ILogger<MapHandler>)) as ILogger)?
				.LogWarning(exc, "Could not load the map pin image.");
		}
	}

	public static void PlatformRemovePin(IMapHandler handler, IMapPin pin)
	{
		var platformHandler = (MapHandler)handler;
		var marker = platformHandler._pinsMap.FirstOrDefault(kvp => kvp.Value == pin).Key;
		if (marker is null)
			return;

		platformHandler._pinsMap.Remove(marker);
		platformHandler._iconRevisions.Remove(marker);
		pin.MarkerId = null;

		// The placemark is removed from the container it was added to, as recorded in
		// _clusteredMarkers.
		if (platformHandler._clusteredMarkers.Remove(marker))
			platformHandler._clusters!.Remove(marker);
		else
			platformHandler.PlatformView.MapWindow!.Map.MapObjects.Remove(marker);
	}

	public static void PlatformClearAllPins(IMapHandler handler)
	{
		var platformHandler = (MapHandler)handler;

		// Iterates a copy because PlatformRemovePin removes from _pinsMap.
		foreach (var pin in platformHandler._pinsMap.Values.ToArray())
		{
			PlatformRemovePin(handler, pin);
		}
	}

	public static void MapFocusOn(IMapHandler handler, IMap map, object? arg)
	{
		var platformHandler = (MapHandler)handler;

		if (arg is not Location location)
			return;

		// When the viewport is not usable the command replays itself later, keeping zoom, azimuth
		// and tilt from the camera at that time.
		if (!platformHandler.ApplyViewport())
		{
			platformHandler._pendingCameraAction = () => MapFocusOn(handler, map, arg);
			return;
		}

		var oldPosition = platformHandler.PlatformView.MapWindow!.Map.CameraPosition;
		platformHandler.MoveCamera(new CameraPosition(
			new Point(location.Latitude, location.Longitude),
			oldPosition.Zoom, oldPosition.Azimuth, oldPosition.Tilt));
	}

	public static void MapZoomBy(IMapHandler handler, IMap map, object? arg)
	{
		var platformHandler = (MapHandler)handler;

		// Unlike FocusOn, an unusable viewport drops the request instead of deferring it.
		if (arg is not double zoomLevel || !platformHandler.ApplyViewport())
			return;

		var nativeMap = platformHandler.PlatformView.MapWindow!.Map;
		var oldPosition = nativeMap.CameraPosition;
		// The new zoom is clamped to the native bounds: at zoom 17 with maximum 21, ZoomBy(5)
		// lands on 21.
		var zoom = Math.Clamp(
			oldPosition.Zoom + zoomLevel,
			nativeMap.CameraBounds.MinZoom,
			nativeMap.CameraBounds.MaxZoom);

		platformHandler.MoveCamera(new CameraPosition(
			oldPosition.Target, (float)zoom, oldPosition.Azimuth, oldPosition.Tilt));
	}

	/// <summary>
	/// All camera moves use a 0.3 second smooth animation with no completion callback.
	/// </summary>
	void MoveCamera(CameraPosition camera) => PlatformView.MapWindow!.Map.Move(
		camera,
		new Animation(Animation.Type.Smooth, 0.3f),
		null);

	void FitLocations(IEnumerable<Location> locations)
	{
		// The locations are copied to an array so a deferred replay uses the same points.
		var points = locations.ToArray();
		if (points.Length == 0)
			return;

		if (!ApplyViewport())
		{
			_pendingCameraAction = () => FitLocations(points);
			return;
		}

		// The box spans the minimum and maximum latitude and longitude; the native map computes a
		// camera position that shows it within the current FocusRect.
		var box = new BoundingBox(
			new Point(points.Min(static p => p.Latitude), points.Min(static p => p.Longitude)),
			new Point(points.Max(static p => p.Latitude), points.Max(static p => p.Longitude)));

		MoveCamera(PlatformView.MapWindow!.Map.InvokeCameraPosition(Geometry.FromBoundingBox(box)));
	}

	class InputListener : Java.Lang.Object, IInputListener
	{
		readonly Action<Point>? _onTap;
		readonly Action<Point>? _onLongTap;

		public InputListener(Action<Point>? onTap, Action<Point>? onLongTap)
		{
			_onTap = onTap;
			_onLongTap = onLongTap;
		}

		public void OnMapLongTap(Com.Yandex.Mapkit.Map.IMap map, Point point)
		{
			_onLongTap?.Invoke(point);
		}

		public void OnMapTap(Com.Yandex.Mapkit.Map.IMap map, Point point)
		{
			_onTap?.Invoke(point);
		}
	}

	/// <summary>
	/// Returns true only for placemarks, reporting the tap as consumed; other map objects return
	/// false.
	/// </summary>
	class TapListener : Java.Lang.Object, IMapObjectTapListener
	{
		readonly Action<IPlacemarkMapObject>? _onClick;

		public TapListener(Action<IPlacemarkMapObject>? onClick)
		{
			_onClick = onClick;
		}

		bool IMapObjectTapListener.OnMapObjectTap(IMapObject mapObject, Point point)
		{
			if (mapObject is IPlacemarkMapObject placemarkMapObject)
			{
				_onClick?.Invoke(placemarkMapObject);
				return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Only the added event is acted on.
	/// </summary>
	class UserLocationListener : Java.Lang.Object, IUserLocationObjectListener
	{
		readonly Action<IUserLocationView> _onViewAdded;

		public UserLocationListener(Action<IUserLocationView> onViewAdded)
		{
			_onViewAdded = onViewAdded;
		}

		public void OnObjectAdded(IUserLocationView view)
		{
			_onViewAdded.Invoke(view);
		}

		public void OnObjectRemoved(IUserLocationView view)
		{
			// No further use yet.
		}

		public void OnObjectUpdated(IUserLocationView view, IObjectEvent eventArgs)
		{
			// No further use yet.
		}
	}

	class CameraListener : Java.Lang.Object, ICameraListener
	{
		readonly Action<CameraPosition, bool> _onCameraPositionChanged;

		public CameraListener(Action<CameraPosition, bool> onCameraPositionChanged)
		{
			_onCameraPositionChanged = onCameraPositionChanged;
		}

		public void OnCameraPositionChanged(
			Com.Yandex.Mapkit.Map.IMap map,
			CameraPosition cameraPosition,
			CameraUpdateReason cameraUpdateReason,
			bool finished)
		{
			_onCameraPositionChanged.Invoke(cameraPosition, finished);
		}
	}

	/// <summary>
	/// One object serves as both cluster listener and cluster tap listener, reached through
	/// _clusterReference, which is also registered on each new cluster.
	/// </summary>
	sealed class ClusterListener : Java.Lang.Object, IClusterListener, IClusterTapListener
	{
		readonly MapHandler _owner;

		public ClusterListener(MapHandler owner)
		{
			_owner = owner;
		}

		public void OnClusterAdded(ICluster cluster)
		{
			cluster.AddClusterTapListener(_owner._clusterReference!);

			// The factory receives the placemark count and returns encoded image bytes; null falls
			// back to the drawn circle, and bytes that cannot be decoded throw.
			var iconBytes = _owner.InteractionMap?.ClusterIconFactory?.Invoke(cluster.Size);
			if (iconBytes is not null)
			{
				using var bitmap = BitmapFactory.DecodeByteArray(iconBytes, 0, iconBytes.Length)
					?? throw new ArgumentException("ClusterIconFactory must return a valid PNG image.");
				cluster.Appearance.SetIcon(ImageProvider.FromBitmap(bitmap));
				return;
			}

			// Blue circle with the number of placemarks inside.
			var density = _owner.PlatformView.Resources!.DisplayMetrics!.Density;
			// A 48-unit square scaled to pixels, e.g. 96 px at density 2; the circle radius is one
			// unit smaller so the anti-aliased edge stays inside the bitmap.
			var size = (int)(48f * density);
			using var clusterIcon = Bitmap.CreateBitmap(size, size, Bitmap.Config.Argb8888!);
			using var canvas = new Canvas(clusterIcon);
			using var paint = new Paint(PaintFlags.AntiAlias);

			paint.Color = Android.Graphics.Color.Rgb(0, 122, 255);
			canvas.DrawCircle(size / 2f, size / 2f, size / 2f - density, paint);

			paint.Color = Android.Graphics.Color.White;
			paint.TextSize = 17f * density;
			paint.TextAlign = Paint.Align.Center;
			// Ascent is negative, so subtracting half of ascent plus descent from the center puts
			// the text's vertical middle at the circle's center.
			canvas.DrawText(
				cluster.Size.ToString(),
				size / 2f,
				size / 2f - (paint.Ascent() + paint.Descent()) / 2f,
				paint);

			cluster.Appearance.SetIcon(ImageProvider.FromBitmap(clusterIcon));
		}

		/// <summary>
		/// Collects pins for the placemarks the handler knows; if the map does not report the tap
		/// as handled, the camera fits those pins. Returns true in every case.
		/// </summary>
		public bool OnClusterTap(ICluster cluster)
		{
			var pins = cluster.Placemarks
				.Where(_owner._pinsMap.ContainsKey)
				.Select(p => _owner._pinsMap[p])
				.ToArray();

			if (_owner.InteractionMap?.SendClusterTapped(pins) is not true)
			{
				_owner.FitLocations(pins.Where(p => p.Location is not null).Select(p => p.Location!));
			}

			return true;
		}
	}
}
