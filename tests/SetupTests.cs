/*
 * Checks the handler's lifecycle and its settings. Realising the map starts MapKit and the native
 * view, places the pins and wires up taps, and setting Handler to null undoes all of this. Map
 * type, night mode and gesture flags reach the native map both at start and on every later change.
 */
using Com.Yandex.Mapkit;
using Microsoft.Maui.Devices.Sensors;
using Xunit;
using YandexMapKit.Maui.CoreMaps.Primitives;
using Map = YandexMapKit.Maui.Views.Map;
using NativeMapType = Com.Yandex.Mapkit.Map.MapType;
using Pin = YandexMapKit.Maui.Views.Pin;
using Point = Com.Yandex.Mapkit.Geometry.Point;

namespace YandexMapKit.Maui.Tests;

public class SetupTests
{
	[Fact]
	public void RealisingTheMapStartsMapKitAndDisconnectingTakesItDown()
	{
		var pin = new Pin { Location = new Location(10, 20) };
		var map = new Map { Pins = { pin } };
		var tapped = 0;
		map.Tapped += (_, _) => tapped++;
		var handler = Host.Start(map);
		var view = handler.PlatformView;
		var native = handler.Native();

		Assert.True(MapKitFactory.Instance!.IsStarted);
		Assert.True(view.IsStarted);
		handler.AssertPlaced(pin);
		native.Tap(new Point(-40, -60));
		Assert.Equal(1, tapped);

		// Disconnecting clears the map objects and the pins' MarkerIds, and stops both the view
		// and MapKit.
		map.Handler = null;
		Assert.Empty(native.MapObjects.Objects);
		Assert.Null(pin.MarkerId);
		Assert.False(view.IsStarted);
		Assert.False(MapKitFactory.Instance.IsStarted);
		native.Tap(new Point(-40, -60));
		map.Pins.Add(new Pin { Location = new Location(1, 1) });
		Host.Run();
		// After disconnecting, native taps no longer raise Tapped, and newly added pins get no
		// placemark.
		Assert.Equal(1, tapped);
		Assert.Empty(native.MapObjects.Objects);
	}

	[Fact]
	public void SettingsReachTheNativeMapAtStartAndOnEveryChange()
	{
		var map = new Map
		{
			MapType = MapType.Satellite, IsNightModeEnabled = true, IsTrafficEnabled = true,
			IsScrollEnabled = false, IsRotateEnabled = false, IsZoomEnabled = false, IsTiltEnabled = false
		};
		var native = Host.Start(map).Native();

		Assert.Equal(NativeMapType.Satellite, native.MapType);
		Assert.True(native.NightModeEnabled);
		Assert.False(native.ScrollGesturesEnabled || native.RotateGesturesEnabled || native.ZoomGesturesEnabled || native.TiltGesturesEnabled);

		map.MapType = MapType.Hybrid;
		Assert.Equal(NativeMapType.Hybrid, native.MapType);
		map.MapType = MapType.Street;
		// Street becomes the native VectorMap type.
		Assert.Equal(NativeMapType.VectorMap, native.MapType);
		map.IsNightModeEnabled = false;
		map.IsScrollEnabled = map.IsRotateEnabled = map.IsZoomEnabled = map.IsTiltEnabled = true;
		map.IsTrafficEnabled = false;
		Assert.False(native.NightModeEnabled);
		Assert.True(native.ScrollGesturesEnabled && native.RotateGesturesEnabled && native.ZoomGesturesEnabled && native.TiltGesturesEnabled);
	}
}
