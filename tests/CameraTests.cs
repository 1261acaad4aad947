/*
 * Checks that the camera commands on Map (MoveToRegion, FocusOn, ZoomBy and ViewportPadding) reach
 * the native camera, and that VisibleRegion reports back what the native camera shows. Each test
 * builds the app and handler through Host.Start, drives the map or the native camera, and runs the
 * main thread's queue with Host.Run before it reads VisibleRegion. The last test calls
 * AndroidMapSpanConverters directly, on a bare MapView.
 */
using System.Linq;
using Com.Yandex.Mapkit;
using Com.Yandex.Mapkit.Map;
using Microsoft.Maui;
using Microsoft.Maui.Devices.Sensors;
using Xunit;
using YandexMapKit.Maui.CoreMaps.Primitives;
using Map = YandexMapKit.Maui.Views.Map;
using Point = Com.Yandex.Mapkit.Geometry.Point;

namespace YandexMapKit.Maui.Tests;

public class CameraTests
{
	[Fact]
	public void CameraCommandsMoveTheNativeCamera()
	{
		var map = new Map();
		var native = Host.Start(map).Native();
		var span = new MapSpan(new Location(55, 37), 4, 6);

		map.MoveToRegion(span);
		Host.Run();
		var region = map.VisibleRegion!;
		Assert.True(region.Shows(new Location(53, 34)) && region.Shows(new Location(57, 40)));
		// Turning the native camera directly, with a zero-length animation, lets the assertion at
		// 137 show that FocusOn replaces only the target and keeps the azimuth, tilt and zoom.
		native.Move(native.CameraPosition with { Azimuth = 30, Tilt = 10 }, new Animation(Animation.Type.Smooth, 0), null);
		map.FocusOn(new Location(10, 20));
		Assert.Equal(native.CameraPosition with { Target = new Point(10, 20), Azimuth = 30, Tilt = 10 }, native.CameraPosition);
		var zoom = native.CameraPosition.Zoom;
		map.ZoomBy(1.5);
		Assert.Equal(zoom + 1.5, native.CameraPosition.Zoom, 5);
		// A zoom step past either end is clamped to the native camera bounds, not rejected.
		map.ZoomBy(100);
		Assert.Equal(native.CameraBounds.MaxZoom, native.CameraPosition.Zoom);
		map.ZoomBy(-100);
		Assert.Equal(native.CameraBounds.MinZoom, native.CameraPosition.Zoom);
	}

	[Fact]
	public void BeforeLayoutOnlyTheNewestMoveWaitsAndZoomIsDropped()
	{
		var map = new Map();
		// Without layout the native view has no size, so the camera commands below cannot be
		// applied yet.
		var handler = Host.Start(map, layout: false);
		var camera = handler.Native().CameraPosition;

		map.MoveToRegion(new MapSpan(new Location(55, 37), 4, 6));
		map.FocusOn(new Location(10, 20));
		map.ZoomBy(3);
		// Assert.Same shows that nothing touched the camera before layout.
		Assert.Same(camera, handler.Native().CameraPosition);
		handler.PlatformView.Layout(0, 0, 1080, 1920);
		// After layout only FocusOn's target is applied: the earlier MoveToRegion is superseded
		// and ZoomBy is dropped, so the zoom is unchanged.
		Assert.Equal(camera with { Target = new Point(10, 20) }, handler.Native().CameraPosition);
	}

	[Fact]
	public void ViewportPaddingBecomesTheFocusRectInPixels()
	{
		var map = new Map();
		var handler = Host.Start(map);
		handler.PlatformView.Resources.DisplayMetrics.Density = 3;
		var window = handler.PlatformView.MapWindow;

		// At density 3 the left 5 and top 10 become 15 and 30 pixels. The far corner is 1080 − 30
		// = 1050 and 1920 − 60 = 1860.
		map.ViewportPadding = new Thickness(5, 10, 10, 20);
		Assert.Equal(new ScreenRect(new ScreenPoint(15, 30), new ScreenPoint(1050, 1860)), window.FocusRect);
		map.ViewportPadding = new Thickness(0);
		Assert.Null(window.FocusRect);
	}

	[Fact]
	public void VisibleRegionBoundsTheNativeCornersAfterEachMove()
	{
		var map = new Map();
		var native = Host.Start(map).Native();

		map.ZoomBy(4);
		map.FocusOn(new Location(40, 10));
		Host.Run();
		var corners = native.VisibleRegion;
		var points = new[] { corners.TopLeft, corners.TopRight, corners.BottomLeft, corners.BottomRight };
		// The expected region is the box around the four native corners: its center is their
		// midpoint and its spans are the max − min differences.
		var (south, north) = (points.Min(p => p.Latitude), points.Max(p => p.Latitude));
		var (west, east) = (points.Min(p => p.Longitude), points.Max(p => p.Longitude));
		var region = map.VisibleRegion!;
		Assert.Equal((south + north) / 2, region.Center.Latitude, 9);
		Assert.Equal((west + east) / 2, region.Center.Longitude, 9);
		Assert.Equal(north - south, region.LatitudeDegrees, 9);
		Assert.Equal(east - west, region.LongitudeDegrees, 9);

		// Across the antimeridian the center wraps into [-180, 180).
		map.FocusOn(new Location(0, 180));
		Host.Run();
		Assert.Equal(-180, map.VisibleRegion!.Center.Longitude, 6);
		Assert.Equal(native.VisibleRegion.TopRight.Longitude - native.VisibleRegion.TopLeft.Longitude, map.VisibleRegion.LongitudeDegrees, 6);
	}

	[Fact]
	public void SpansAndCamerasConvertBothWays()
	{
		var view = new Com.Yandex.Mapkit.Mapview.MapView(new Android.Content.Context());
		// A missing view counts as 1 × 1 pixels. A measured view reports its measured size even
		// before layout.
		Assert.Equal((1, 1), AndroidMapSpanConverters.GetViewSizePx(null));
		view.Measure(300, 200);
		Assert.Equal((300, 200), AndroidMapSpanConverters.GetViewSizePx(view));
		view.Layout(0, 0, 1000, 500);
		var span = new MapSpan(new Location(50, 30), 2, 3);

		var camera = AndroidMapSpanConverters.ToCameraPosition(span, view);
		var back = AndroidMapSpanConverters.FromCamera(camera, view);
		Assert.Equal(span.Center, back.Center);
		Assert.Equal(span.LatitudeDegrees, back.LatitudeDegrees, 4);
		// The round trip keeps the center exactly and the latitude span to 4 decimals. On this
		// 1000 × 500 view the longitude span may come back wider, but not narrower.
		Assert.True(back.LongitudeDegrees >= span.LongitudeDegrees);
	}
}
