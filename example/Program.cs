// The start: does the host's part, as a MAUI app on a phone would, and prints what the map shows.
using System;
using Android.OS;
using Com.Yandex.Mapkit.Map;
using Microsoft.Maui;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using YandexMapKit.Maui;
using YandexMapKit.Maui.CoreMaps.Core;
using YandexMapKit.Maui.CoreMaps.Primitives;
using YandexMapKit.Maui.Views;
using Map = YandexMapKit.Maui.Views.Map;
using Point = Com.Yandex.Mapkit.Geometry.Point;

// Without the API key as first argument, the run exits with code 1.
if (args.Length == 0)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- YOUR_API_KEY");
	return 1;
}

var app = MauiApp.CreateBuilder().UseYandexMapKit(args[0]).Build();

// The first two pins lie about 0.0034 world units apart, so below zoom 14 they stay within the
// default 60-pixel ClusterRadius and can form a cluster; the third stays alone.
var map = new Map { IsClusteringEnabled = true };
map.Pins.Add(new Pin { Location = new Location(55.7539, 37.6208) });
map.Pins.Add(new Pin { Location = new Location(55.7520, 37.6175) });
map.Pins.Add(new Pin { Location = new Location(59.9398, 30.3146) });
// Location is not null here: a pin without one is never placed, so it is never tapped.
map.PinTapped += (_, pin) => Console.WriteLine($"pin tapped at {At(new Point(pin.Location!.Latitude, pin.Location.Longitude))}");

var mapView = ((IMapHandler)map.ToHandler(new MauiContext(app.Services))).PlatformView;
// Android's layout pass measures the view, then gives it its size.
mapView.Measure(1080, 1920);
// Layout sets the Width and Height that MapWindow reports; without it, region and camera math
// would see a 0 by 0 window.
mapView.Layout(0, 0, 1080, 1920);
map.MoveToRegion(new MapSpan(new Location(57.8, 34.0), 5, 8));
// VisibleRegion is set only after a finished camera move, so this runs posted work until the move
// has landed or five seconds pass.
Looper.RunUntil(() => map.VisibleRegion is not null);

var nativeMap = mapView.MapWindow.Map;
// A tap exactly on the third pin goes first to a cluster within 16 pixels, then to the nearest
// placemark, then to the input listeners.
nativeMap.Tap(new Point(59.9398, 30.3146));
foreach (var mapObject in nativeMap.MapObjects.Objects)
{
	if (mapObject is IPlacemarkMapObject placemark)
		Console.WriteLine($"placemark at {At(placemark.Geometry)}");
	if (mapObject is ClusterizedPlacemarkCollection collection)
	{
		foreach (IPlacemarkMapObject clustered in collection.Objects)
			Console.WriteLine($"clustered placemark at {At(clustered.Geometry)}");
		foreach (var cluster in collection.Clusters)
			Console.WriteLine($"cluster of {cluster.Size} at {At(cluster.Appearance.Geometry)}");
	}
}
var camera = nativeMap.CameraPosition;
Console.WriteLine($"camera at {At(camera.Target)}, zoom {camera.Zoom:F2}");
var region = map.VisibleRegion!;
Console.WriteLine($"visible region: center {At(new Point(region.Center.Latitude, region.Center.Longitude))}, " +
	$"{region.LatitudeDegrees:F4} x {region.LongitudeDegrees:F4} degrees");
return 0;

static string At(Point point) => $"{point.Latitude:F4}, {point.Longitude:F4}";
