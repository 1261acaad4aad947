/*
 * Checks that taps on the native map reach the Map and pin events, and that the user-location
 * layer takes the map's icons and accuracy colour. Record logs each event as a string, so the
 * tests compare both which events fired and in what order.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using Xunit;
using Map = YandexMapKit.Maui.Views.Map;
using Pin = YandexMapKit.Maui.Views.Pin;
using Point = Com.Yandex.Mapkit.Geometry.Point;

namespace YandexMapKit.Maui.Tests;

public class InputTests
{
	/// <summary>
	/// Subscribes to the map's tap, long-tap and pin-tap events and to each pin's MarkerClicked. It
	/// returns the list they fill as they fire.
	/// </summary>
	static List<string> Record(Map map, params Pin[] pins)
	{
		var events = new List<string>();
		map.Tapped += (_, l) => events.Add($"tap {l.Latitude} {l.Longitude}");
		map.LongTapped += (_, l) => events.Add($"long tap {l.Latitude} {l.Longitude}");
		map.PinTapped += (_, p) => events.Add($"pin {p.Location!.Latitude}");
		foreach (var pin in pins)
			pin.MarkerClicked += (_, _) => events.Add($"marker {pin.Location!.Latitude}");
		return events;
	}

	[Fact]
	public void TapsReachTheMapAndAPinTapIsNoMapTap()
	{
		var pin = new Pin { Location = new Location(10, 20) };
		var map = new Map { Pins = { pin } };
		var events = Record(map, pin);
		var native = Host.Start(map).Native();

		native.Tap(new Point(-5, 7));
		native.LongTap(new Point(10, 20));
		native.Tap(new Point(10, 20));
		// A tap on the pin's point raises MarkerClicked and then PinTapped, and no map tap.
		Assert.Equal(["tap -5 7", "long tap 10 20", "marker 10", "pin 10"], events);
	}

	[Fact]
	public void ATapBesideAPlacemarkOrWhereARemovedPinWasIsAMapTap()
	{
		Pin pin = new() { Location = new Location(10, 20) }, removed = new() { Location = new Location(-10, -20) };
		var map = new Map { Pins = { pin, removed } };
		var events = Record(map, pin, removed);
		var native = Host.Start(map).Native();
		// At this zoom a tap 0.001 degrees east of the pin misses its placemark, while one 0.0003
		// east hits it.
		map.ZoomBy(14);

		native.Tap(new Point(10, 20.001));
		map.Pins.Remove(removed);
		// A removed pin's placemark is gone, so a tap where it stood is a plain map tap.
		native.Tap(new Point(-10, -20));
		native.Tap(new Point(10, 20.0003));
		Assert.Equal(["tap 10 20.001", "tap -10 -20", "marker 10", "pin 10"], events);
	}

	[Fact]
	public void TheUserLocationShowsWithTheMapsIconsAndColour()
	{
		var arrow = Path.GetTempFileName();
		File.WriteAllBytes(arrow, Host.Png(6, 6));
		var map = new Map
		{
			IsShowingUser = true, AccuracyCircleColor = Colors.Red, UserArrowIcon = ImageSource.FromFile(arrow),
			UserIcon = ImageSource.FromStream(() => new MemoryStream(Host.Png(5, 5)))
		};
		var layer = Host.Start(map).PlatformView.MapWindow.UserLocationLayer!;

		Assert.True(layer.Visible);
		layer.Update(new Point(55, 37));
		var view = layer.View!;
		// The icons load asynchronously, so the queue runs until both are set.
		Host.Run(() => view.Pin.Icon is not null && view.Arrow.Icon is not null);
		Assert.Equal((5, 6), (view.Pin.Icon!.Bitmap.Width, view.Arrow.Icon!.Bitmap.Width));
		// Colors.Red reaches the native circle as opaque red in ARGB.
		Assert.Equal(unchecked((int)0xFFFF0000), view.AccuracyCircle.FillColor);
		map.IsShowingUser = false;
		Assert.False(layer.Visible);
		File.Delete(arrow);
	}

	[Fact]
	public void UnsetUserIconsAndColourKeepTheLayersOwn()
	{
		var layer = Host.Start(new Map { IsShowingUser = true }).PlatformView.MapWindow.UserLocationLayer!;

		layer.Update(new Point(55, 37));
		Host.Run();
		// With no icons or colour set on the map, the layer's own icons stay null and its fill
		// colour stays 0.
		Assert.Null(layer.View!.Pin.Icon);
		Assert.Null(layer.View.Arrow.Icon);
		Assert.Equal(0, layer.View.AccuracyCircle.FillColor);
	}
}
