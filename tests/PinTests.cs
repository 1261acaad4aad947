/*
 * Checks how Map.Pins becomes native placemarks. This covers pins that are added, removed,
 * replaced or moved, pins without a location, a cleared or replaced collection, async icon
 * loading, drawable-to-bitmap conversion, and clustering with cluster taps. Each pin's MarkerId
 * holds its placemark, and Host.AssertPlaced checks that the map holds exactly those placemarks at
 * the pins' locations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Graphics.Drawables;
using Com.Yandex.Mapkit.Map;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Xunit;
using YandexMapKit.Maui.CoreMaps.Core;
using Map = YandexMapKit.Maui.Views.Map;
using Pin = YandexMapKit.Maui.Views.Pin;

namespace YandexMapKit.Maui.Tests;

public class PinTests
{
	[Fact]
	public void PlacemarksFollowThePins()
	{
		Pin a = new() { Location = new Location(1, 1) }, b = new() { Location = new Location(2, 2) }, c = new() { Location = new Location(3, 3) };
		var map = new Map { Pins = { a } };
		var handler = Host.Start(map);

		map.Pins.Add(b);
		map.Pins.Add(c);
		handler.AssertPlaced(a, b, c);
		map.Pins.Remove(b);
		// After b is removed, index 0 holds a. Replacing it with b removes a's placemark and
		// clears a's MarkerId.
		map.Pins[0] = b;
		handler.AssertPlaced(b, c);
		Assert.Null(a.MarkerId);
		c.Location = new Location(4, 5);
		handler.AssertPlaced(b, c);
		// A null location takes the pin's placemark away and clears MarkerId; the pin itself stays
		// in Pins.
		c.Location = null;
		handler.AssertPlaced(b);
		Assert.Null(c.MarkerId);
	}

	[Fact]
	public void APinWithoutLocationWaitsAndResetOrANewCollectionRebuilds()
	{
		// A pin without a location gets no placemark until one is set.
		Pin located = new() { Location = new Location(1, 1) }, unplaced = new();
		var map = new Map { Pins = { located, unplaced } };
		var handler = Host.Start(map);
		handler.AssertPlaced(located);

		unplaced.Location = new Location(2, 2);
		handler.AssertPlaced(located, unplaced);
		map.Pins.Clear();
		handler.AssertPlaced();
		// The handler rebuilds from a newly assigned collection and follows that collection's
		// later changes.
		map.Pins = new ObservableCollection<IMapPin> { located };
		handler.AssertPlaced(located);
		map.Pins.Add(unplaced);
		handler.AssertPlaced(located, unplaced);
	}

	[Fact]
	public void APinIconIsLoadedAndALateOlderOneIsDropped()
	{
		// Without a synchronisation context, the older load ends within SetResult below.
		SynchronizationContext.SetSynchronizationContext(null);
		var older = new TaskCompletionSource<Stream>();
		// The first icon's stream waits on older. That load is completed only after the newer icon
		// has loaded, and its 2 × 2 result must not replace the 3 × 4 one.
		var pin = new Pin { Location = new Location(1, 1), Icon = ImageSource.FromStream(_ => older.Task) };
		Host.Start(new Map { Pins = { pin } });
		var placemark = (IPlacemarkMapObject)pin.MarkerId!;

		pin.Icon = ImageSource.FromStream(() => new MemoryStream(Host.Png(3, 4)));
		Host.Run(() => placemark.Icon is not null);
		older.SetResult(new MemoryStream(Host.Png(2, 2)));
		Assert.Equal((3, 4), (placemark.Icon!.Bitmap.Width, placemark.Icon.Bitmap.Height));
	}

	[Fact]
	public void DrawablesWithoutABitmapAreDrawnAtTheirSizeOrOnePixel()
	{
		// A BitmapDrawable with no bitmap gives a 1-pixel bitmap. SizedDrawable is drawn at its
		// intrinsic 5 × 7 size.
		Assert.Equal(1, Helpers.DrawableToBitmap(new BitmapDrawable(null))!.Width);
		Assert.Equal(7, Helpers.DrawableToBitmap(new SizedDrawable())!.Height);
	}

	sealed class SizedDrawable : Drawable
	{
		public override int IntrinsicWidth => 5;
		public override int IntrinsicHeight => 7;

		public override void Draw(Canvas canvas)
		{
		}
	}

	[Fact]
	public void ClusteringGroupsNearPinsAndAnUnhandledClusterTapFitsThem()
	{
		// near, nearToo and plain lie close together and apart lies far off. plain opts out of
		// clustering, so it stays a plain placemark.
		Pin near = new() { Location = new Location(55.75, 37.62) }, nearToo = new() { Location = new Location(55.76, 37.63) },
			apart = new() { Location = new Location(59.94, 30.31) }, plain = new() { Location = new Location(55.755, 37.625), IsClusteringEnabled = false };
		var map = new Map { IsClusteringEnabled = true, Pins = { near, nearToo, apart, plain } };
		var handler = Host.Start(map);
		var native = handler.Native();
		handler.PlatformView.Resources.DisplayMetrics.Density = 2;
		map.ClusterRadius = 5;
		Host.Run();

		var clustered = handler.Clustered();
		// The three clusterable pins sit in the clustered collection, and plain's placemark is the
		// only one left directly on the map.
		Assert.Equal(3, clustered.Objects.Count);
		Assert.Same(plain.MarkerId, Assert.Single(native.MapObjects.Objects.OfType<IPlacemarkMapObject>()));
		Assert.Equal(96, Assert.Single(clustered.Clusters).Appearance.Icon!.Bitmap.Width);
		// Turning clustering on for plain moves its placemark off the map and into the clustered
		// collection.
		plain.IsClusteringEnabled = true;
		Assert.Empty(native.MapObjects.Objects.OfType<IPlacemarkMapObject>());
		Host.Run();
		// Moving apart next to the others leaves a single cluster of all four pins.
		apart.Location = new Location(55.751, 37.621);
		Host.Run();
		Assert.Equal(4, Assert.Single(clustered.Clusters).Size);
		// The factory gets the cluster size and returns an image that many pixels wide, so a
		// cluster of four gets an icon 4 pixels wide.
		map.ClusterIconFactory = size => Host.Png(size, size);
		Host.Run();
		var cluster = Assert.Single(clustered.Clusters);
		Assert.Equal(4, cluster.Appearance.Icon!.Bitmap.Width);

		IReadOnlyList<IMapPin>? tapped = null;
		map.ClusterTapped += (_, e) => tapped = e.Pins;
		native.Tap(cluster.Appearance.Geometry);
		Assert.Equal(new IMapPin[] { near, nearToo, apart, plain }, tapped);
		Host.Run(() => map.VisibleRegion is not null);
		Assert.True(native.CameraPosition.Zoom > 10);
		Assert.All(tapped!, p => Assert.True(map.VisibleRegion!.Shows(p.Location!)));
	}

	[Fact]
	public void AHandledClusterTapKeepsTheCameraAndAClusteredPinLeavesItsOwnCollection()
	{
		Pin near = new() { Location = new Location(1, 1) }, nearToo = new() { Location = new Location(1, 1.001) };
		var map = new Map { IsClusteringEnabled = true, Pins = { near, nearToo } };
		map.ClusterTapped += (_, e) => e.Handled = true;
		var handler = Host.Start(map);
		var camera = handler.Native().CameraPosition;

		handler.Native().Tap(Assert.Single(handler.Clustered().Clusters).Appearance.Geometry);
		Host.Run();
		Assert.Same(camera, handler.Native().CameraPosition);
		map.Pins.Remove(near);
		// Removing a pin from a cluster leaves only its neighbour placed.
		handler.AssertPlaced(nearToo);
	}

	[Fact]
	public void ClusterIconBytesThatAreNoImageThrow()
	{
		var map = new Map { IsClusteringEnabled = true, ClusterIconFactory = _ => [1, 2, 3] };
		map.Pins.Add(new Pin { Location = new Location(1, 1) });
		map.Pins.Add(new Pin { Location = new Location(1, 1) });
		// Three bytes are no image, so building the cluster icon fails while the handler starts.
		Assert.Throws<ArgumentException>(() => Host.Start(map));
		map.Handler = null;
	}
}
