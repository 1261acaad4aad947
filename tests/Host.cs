using System;
using System.Linq;
using Android.OS;
using Com.Yandex.Mapkit.Map;
using Microsoft.Maui;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using Xunit;
using YandexMapKit.Maui.CoreMaps.Primitives;
using YandexMapKit.Maui.Handlers.Map;
using Map = YandexMapKit.Maui.Views.Map;
using Pin = YandexMapKit.Maui.Views.Pin;

// The handler runs on the thread that built the app, and MAUI's MainThread is bound to the newest app.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YandexMapKit.Maui.Tests;

/// <summary>
/// Does the host's part, as the example does: builds the app with UseYandexMapKit, realises the
/// map's handler, lays the native view out and runs the main thread's queue.
/// </summary>
static class Host
{
	public static MapHandler Start(Map map, bool layout = true)
	{
		var app = MauiApp.CreateBuilder().UseYandexMapKit("test-key").Build();
		var handler = (MapHandler)map.ToHandler(new MauiContext(app.Services));
		if (layout)
			handler.PlatformView.Layout(0, 0, 1080, 1920);
		Run();
		return handler;
	}

	/// <summary>
	/// Runs the main thread's queue until done holds, or until it ran empty.
	/// </summary>
	public static void Run(Func<bool>? done = null) => Assert.True(Looper.RunUntil(done ?? (() => true)));

	public static Com.Yandex.Mapkit.Map.Map Native(this MapHandler handler) => handler.PlatformView.MapWindow.Map;

	public static ClusterizedPlacemarkCollection Clustered(this MapHandler handler) =>
		handler.Native().MapObjects.Objects.OfType<ClusterizedPlacemarkCollection>().Single();

	/// <summary>
	/// Each pin has a placemark at its location, as its MarkerId, and the map holds no other.
	/// </summary>
	public static void AssertPlaced(this MapHandler handler, params Pin[] pins)
	{
		var placemarks = handler.Native().MapObjects.Objects.Concat(handler.Clustered().Objects).OfType<IPlacemarkMapObject>();
		Assert.Equal(pins.Select(p => p.MarkerId).ToHashSet(), placemarks.ToHashSet<object?>());
		Assert.All(pins, p => Assert.Equal(new(p.Location!.Latitude, p.Location.Longitude), ((IPlacemarkMapObject)p.MarkerId!).Geometry));
	}

	/// <summary>
	/// Whether the region holds the location, give or take the float rounding of the camera's zoom.
	/// </summary>
	public static bool Shows(this MapSpan region, Location location) =>
		Math.Abs(location.Latitude - region.Center.Latitude) <= region.LatitudeDegrees / 2 + 1e-5 &&
		Math.Abs(location.Longitude - region.Center.Longitude) <= region.LongitudeDegrees / 2 + 1e-5;

	/// <summary>
	/// The header of a PNG of the given size, which is what the decoder reads.
	/// </summary>
	public static byte[] Png(int width, int height) =>
		[137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, .. "IHDR"u8, 0, 0, 0, (byte)width, 0, 0, 0, (byte)height];
}
