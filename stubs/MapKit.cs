// Stand-in for the Yandex MapKit Android SDK, whose binding is not served here: only the members
// that the library and its example call, doing the map's work with Web Mercator on a world of 256
// pixels at zoom 0. The camera's azimuth and tilt are kept, not drawn. Device input stands in on
// it too: Map.Tap and Map.LongTap at a point, and UserLocationLayer.Update for a location fix.
// It makes no network call and checks no key's validity.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Com.Yandex.Mapkit.Geometry;
using Com.Yandex.Mapkit.Map;
using Com.Yandex.Mapkit.User_location;
using Com.Yandex.Runtime.Image;
using WeakReference = Java.Lang.Ref.WeakReference;

namespace Com.Yandex.Runtime.Image
{
	public sealed class ImageProvider
	{
		ImageProvider(Bitmap bitmap) => Bitmap = bitmap;

		public Bitmap Bitmap { get; }

		public static ImageProvider FromBitmap(Bitmap bitmap) => new(bitmap);
	}
}

namespace Com.Yandex.Mapkit
{
	public static class MapKitFactory
	{
		static string? s_apiKey;

		/// <summary>
		/// Null until Initialize.
		/// </summary>
		public static MapKit? Instance { get; private set; }

		public static void SetApiKey(string apiKey) => s_apiKey = apiKey;

		/// <summary>
		/// Refuses to start without an API key; a later call keeps the running instance.
		/// </summary>
		public static void Initialize(Context context) => Instance ??= string.IsNullOrEmpty(s_apiKey)
			? throw new InvalidOperationException("MapKitFactory.SetApiKey must be called before Initialize.")
			: new MapKit();
	}

	public sealed class MapKit
	{
		public bool IsStarted { get; private set; }

		public void OnStart() => IsStarted = true;

		public void OnStop() => IsStarted = false;

		public IUserLocationLayer CreateUserLocationLayer(MapWindow mapWindow) =>
			mapWindow.UserLocationLayer = new UserLocationLayer();
	}

	public sealed record Animation(Animation.Type Kind, float Duration)
	{
		public enum Type
		{
			Smooth
		}
	}

	public sealed record ScreenPoint(float X, float Y);

	public sealed record ScreenRect(ScreenPoint TopLeft, ScreenPoint BottomRight);
}

namespace Com.Yandex.Mapkit.Geometry
{
	public sealed record Point(double Latitude, double Longitude);

	public sealed record BoundingBox(Point SouthWest, Point NorthEast);

	public sealed class Geometry
	{
		Geometry(BoundingBox boundingBox) => BoundingBox = boundingBox;

		public BoundingBox BoundingBox { get; }

		public static Geometry FromBoundingBox(BoundingBox boundingBox) => new(boundingBox);
	}
}

namespace Com.Yandex.Mapkit.Layers
{
	public interface IObjectEvent
	{
	}
}

namespace Com.Yandex.Mapkit.Mapview
{
	public sealed class MapView : View
	{
		public MapView(Context context) : base(context) => MapWindow = new MapWindow(this);

		public MapWindow MapWindow { get; }
		public bool IsStarted { get; private set; }

		public void OnStart() => IsStarted = true;

		public void OnStop() => IsStarted = false;
	}
}

namespace Com.Yandex.Mapkit.Map
{
	public enum MapType
	{
		VectorMap,
		Satellite,
		Hybrid
	}

	public enum CameraUpdateReason
	{
		Application
	}

	public sealed record CameraPosition(Point Target, float Zoom, float Azimuth, float Tilt);

	public sealed record VisibleRegion(Point TopLeft, Point TopRight, Point BottomLeft, Point BottomRight);

	public sealed class CameraBounds
	{
		public float MinZoom { get; } = 0f;
		public float MaxZoom { get; } = 21f;
	}

	/// <summary>
	/// The map as listeners are given it.
	/// </summary>
	public interface IMap
	{
	}

	public interface IInputListener
	{
		void OnMapTap(IMap map, Point point);
		void OnMapLongTap(IMap map, Point point);
	}

	public interface IMapObjectTapListener
	{
		bool OnMapObjectTap(IMapObject mapObject, Point point);
	}

	public interface ICameraListener
	{
		void OnCameraPositionChanged(IMap map, CameraPosition cameraPosition, CameraUpdateReason cameraUpdateReason, bool finished);
	}

	public interface ICameraCallback
	{
		void OnMoveFinished(bool completed);
	}

	public interface IClusterListener
	{
		void OnClusterAdded(ICluster cluster);
	}

	public interface IClusterTapListener
	{
		bool OnClusterTap(ICluster cluster);
	}

	public interface IMapObject
	{
	}

	public interface IPlacemarkMapObject : IMapObject
	{
		Point Geometry { get; set; }
		ImageProvider? Icon { get; }

		void SetIcon(ImageProvider image);
	}

	public sealed class PlacemarkMapObject : IPlacemarkMapObject
	{
		public Point Geometry { get; set; } = new(0, 0);
		public ImageProvider? Icon { get; private set; }

		public void SetIcon(ImageProvider image) => Icon = image;
	}

	public sealed class CircleMapObject : IMapObject
	{
		public int FillColor { get; set; }
	}

	public interface ICluster
	{
		int Size { get; }
		IPlacemarkMapObject Appearance { get; }
		IReadOnlyList<IPlacemarkMapObject> Placemarks { get; }

		void AddClusterTapListener(WeakReference clusterTapListener);
	}

	/// <summary>
	/// Shown in place of its placemarks, at their mean position.
	/// </summary>
	public sealed class Cluster(IReadOnlyList<IPlacemarkMapObject> placemarks) : ICluster
	{
		internal readonly List<WeakReference> TapListeners = [];

		public int Size => placemarks.Count;
		public IPlacemarkMapObject Appearance { get; } = new PlacemarkMapObject
		{
			Geometry = new Point(placemarks.Average(p => p.Geometry.Latitude), placemarks.Average(p => p.Geometry.Longitude))
		};
		public IReadOnlyList<IPlacemarkMapObject> Placemarks => placemarks;

		public void AddClusterTapListener(WeakReference clusterTapListener) => TapListeners.Add(clusterTapListener);
	}

	public abstract class BaseMapObjectCollection : IMapObject
	{
		readonly List<IMapObject> _objects = [];

		public IReadOnlyList<IMapObject> Objects => _objects;

		public IPlacemarkMapObject AddPlacemark() => Add(new PlacemarkMapObject());

		/// <summary>
		/// Throws for an object that this collection does not hold.
		/// </summary>
		public void Remove(IMapObject mapObject)
		{
			if (!_objects.Remove(mapObject))
				throw new ArgumentException("The collection does not hold this map object.", nameof(mapObject));
		}

		protected T Add<T>(T mapObject) where T : IMapObject
		{
			_objects.Add(mapObject);
			return mapObject;
		}
	}

	public sealed class MapObjectCollection(Map map) : BaseMapObjectCollection
	{
		internal readonly List<WeakReference> TapListeners = [];

		public IClusterizedPlacemarkCollection AddClusterizedPlacemarkCollection(WeakReference clusterListener) =>
			Add(new ClusterizedPlacemarkCollection(map, clusterListener));

		public void AddTapListener(WeakReference tapListener) => TapListeners.Add(tapListener);

		public void RemoveTapListener(WeakReference? tapListener) => TapListeners.Remove(tapListener!);
	}

	public interface IClusterizedPlacemarkCollection : IMapObject
	{
		IPlacemarkMapObject AddPlacemark();
		void Remove(IMapObject mapObject);
		void ClusterPlacemarks(double clusterRadius, int minZoom);
	}

	public sealed class ClusterizedPlacemarkCollection(Map map, WeakReference clusterListener)
		: BaseMapObjectCollection, IClusterizedPlacemarkCollection
	{
		public IReadOnlyList<Cluster> Clusters { get; private set; } = [];

		/// <summary>
		/// Below minZoom, groups the placemarks that lie within clusterRadius pixels of each other, or
		/// of one another through others, at the current zoom, and reports each group of two or more to
		/// the cluster listener.
		/// </summary>
		public void ClusterPlacemarks(double clusterRadius, int minZoom)
		{
			var zoom = map.CameraPosition.Zoom;
			var free = Objects.OfType<IPlacemarkMapObject>().ToList();
			var clusters = new List<Cluster>();
			while (zoom < minZoom && free.Count > 0)
			{
				var group = new List<IPlacemarkMapObject> { free[0] };
				free.RemoveAt(0);
				for (var i = 0; i < group.Count; i++)
				{
					var near = free.Where(p => Map.PixelDistance(group[i].Geometry, p.Geometry, zoom) <= clusterRadius).ToList();
					group.AddRange(near);
					free.RemoveAll(near.Contains);
				}
				if (group.Count > 1)
					clusters.Add(new Cluster(group));
			}
			Clusters = clusters;
			foreach (var cluster in clusters)
				(clusterListener.Get() as IClusterListener)?.OnClusterAdded(cluster);
		}
	}

	public sealed class MapWindow
	{
		readonly View _view;

		internal MapWindow(View view)
		{
			_view = view;
			Map = new Map(this);
		}

		public Map Map { get; }
		public ScreenPoint? FocusPoint { get; set; }
		public ScreenRect? FocusRect { get; set; }
		public UserLocationLayer? UserLocationLayer { get; internal set; }

		public int Width() => _view.Width;

		public int Height() => _view.Height;
	}

	public sealed class Map : IMap
	{
		// How near a tap must fall to a placemark or cluster to be theirs.
		const double TapSlopPx = 16;

		readonly MapWindow _window;
		readonly List<WeakReference> _inputListeners = [];
		readonly List<WeakReference> _cameraListeners = [];

		internal Map(MapWindow window)
		{
			_window = window;
			MapObjects = new MapObjectCollection(this);
		}

		public MapType MapType { get; set; } = MapType.VectorMap;
		public bool ScrollGesturesEnabled { get; set; } = true;
		public bool RotateGesturesEnabled { get; set; } = true;
		public bool ZoomGesturesEnabled { get; set; } = true;
		public bool TiltGesturesEnabled { get; set; } = true;
		public bool NightModeEnabled { get; set; }
		public MapObjectCollection MapObjects { get; }
		public CameraPosition CameraPosition { get; private set; } = new(new Point(0, 0), 1f, 0f, 0f);
		public CameraBounds CameraBounds { get; } = new();

		/// <summary>
		/// The geographic corners of the window at the current camera.
		/// </summary>
		public VisibleRegion VisibleRegion => new(ScreenToPoint(0, 0), ScreenToPoint(_window.Width(), 0),
			ScreenToPoint(0, _window.Height()), ScreenToPoint(_window.Width(), _window.Height()));

		public void AddInputListener(WeakReference inputListener) => _inputListeners.Add(inputListener);

		public void RemoveInputListener(WeakReference? inputListener) => _inputListeners.Remove(inputListener!);

		public void AddCameraListener(WeakReference cameraListener) => _cameraListeners.Add(cameraListener);

		public void RemoveCameraListener(WeakReference? cameraListener) => _cameraListeners.Remove(cameraListener!);

		/// <summary>
		/// No animation is drawn: the camera is set, and the camera listeners hear that the move finished.
		/// </summary>
		public void Move(CameraPosition cameraPosition, Animation animation, ICameraCallback? cameraCallback)
		{
			CameraPosition = cameraPosition;
			foreach (var listener in Listeners<ICameraListener>(_cameraListeners))
				listener.OnCameraPositionChanged(this, cameraPosition, CameraUpdateReason.Application, true);
			cameraCallback?.OnMoveFinished(true);
		}

		/// <summary>
		/// The camera that fits the geometry's box into the focus rect, or the window when there is none.
		/// </summary>
		public CameraPosition InvokeCameraPosition(Com.Yandex.Mapkit.Geometry.Geometry geometry)
		{
			var box = geometry.BoundingBox;
			var (west, north) = World(new Point(box.NorthEast.Latitude, box.SouthWest.Longitude));
			var (east, south) = World(new Point(box.SouthWest.Latitude, box.NorthEast.Longitude));
			var rect = _window.FocusRect ?? new ScreenRect(new(0, 0), new(_window.Width(), _window.Height()));
			var zoom = Math.Log2(Math.Min(
				(rect.BottomRight.X - rect.TopLeft.X) / (east - west),
				(rect.BottomRight.Y - rect.TopLeft.Y) / (south - north)));
			return new CameraPosition(FromWorld((west + east) / 2, (north + south) / 2),
				(float)Math.Clamp(zoom, CameraBounds.MinZoom, CameraBounds.MaxZoom), 0f, 0f);
		}

		/// <summary>
		/// Device input: a tap goes to the nearest cluster, then the nearest placemark, within a few
		/// pixels, and when neither takes it, to the input listeners.
		/// </summary>
		public void Tap(Point point)
		{
			var collections = MapObjects.Objects.OfType<ClusterizedPlacemarkCollection>().ToArray();
			var cluster = Nearest(collections.SelectMany(c => c.Clusters), c => c.Appearance.Geometry, point);
			if (cluster is not null && Listeners<IClusterTapListener>(cluster.TapListeners).Any(l => l.OnClusterTap(cluster)))
				return;

			var placemarks = MapObjects.Objects.Concat(collections.SelectMany(c =>
				c.Objects.Except(c.Clusters.SelectMany(k => k.Placemarks)))).OfType<IPlacemarkMapObject>();
			var placemark = Nearest(placemarks, p => p.Geometry, point);
			if (placemark is not null && Listeners<IMapObjectTapListener>(MapObjects.TapListeners).Any(l => l.OnMapObjectTap(placemark, point)))
				return;

			foreach (var listener in Listeners<IInputListener>(_inputListeners))
				listener.OnMapTap(this, point);
		}

		/// <summary>
		/// Device input: a long tap goes to the input listeners.
		/// </summary>
		public void LongTap(Point point)
		{
			foreach (var listener in Listeners<IInputListener>(_inputListeners))
				listener.OnMapLongTap(this, point);
		}

		internal static double PixelDistance(Point a, Point b, double zoom)
		{
			var (ax, ay) = World(a);
			var (bx, by) = World(b);
			return Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by)) * Math.Pow(2, zoom);
		}

		static (double X, double Y) World(Point point)
		{
			var sin = Math.Sin(point.Latitude * Math.PI / 180);
			return ((point.Longitude + 180) / 360 * 256, (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * 256);
		}

		static Point FromWorld(double x, double y) =>
			new(Math.Atan(Math.Sinh(Math.PI * (1 - y / 128))) * 180 / Math.PI, x / 256 * 360 - 180);

		/// <summary>
		/// The camera's target stands at the focus point, else at the focus rect's center, else at the
		/// window's.
		/// </summary>
		Point ScreenToPoint(double x, double y)
		{
			var rect = _window.FocusRect ?? new ScreenRect(new(0, 0), new(_window.Width(), _window.Height()));
			var focus = _window.FocusPoint ?? new ScreenPoint((rect.TopLeft.X + rect.BottomRight.X) / 2, (rect.TopLeft.Y + rect.BottomRight.Y) / 2);
			var scale = Math.Pow(2, CameraPosition.Zoom);
			var (targetX, targetY) = World(CameraPosition.Target);
			return FromWorld(targetX + (x - focus.X) / scale, targetY + (y - focus.Y) / scale);
		}

		T? Nearest<T>(IEnumerable<T> items, Func<T, Point> position, Point point) where T : class =>
			items.Select(item => (item, distance: PixelDistance(position(item), point, CameraPosition.Zoom)))
				.Where(x => x.distance <= TapSlopPx).OrderBy(x => x.distance).Select(x => x.item).FirstOrDefault();

		static IEnumerable<T> Listeners<T>(IEnumerable<WeakReference> references) =>
			references.ToArray().Select(r => r.Get()).OfType<T>();
	}
}

namespace Com.Yandex.Mapkit.User_location
{
	public interface IUserLocationLayer
	{
		bool Visible { get; set; }

		void SetObjectListener(WeakReference? objectListener);
	}

	public interface IUserLocationView
	{
		IPlacemarkMapObject Pin { get; }
		IPlacemarkMapObject Arrow { get; }
		CircleMapObject AccuracyCircle { get; }
	}

	public interface IUserLocationObjectListener
	{
		void OnObjectAdded(IUserLocationView view);
	}

	public sealed class UserLocationLayer : IUserLocationLayer
	{
		WeakReference? _objectListener;

		public bool Visible { get; set; }
		public UserLocationView? View { get; private set; }

		public void SetObjectListener(WeakReference? objectListener) => _objectListener = objectListener;

		/// <summary>
		/// Device input: a location fix. A visible layer shows the user's view there, and reports the
		/// view to the object listener when it first appears.
		/// </summary>
		public void Update(Point position)
		{
			if (!Visible)
				return;
			var appears = View is null;
			View ??= new UserLocationView();
			View.Pin.Geometry = View.Arrow.Geometry = position;
			if (appears)
				(_objectListener?.Get() as IUserLocationObjectListener)?.OnObjectAdded(View);
		}
	}

	public sealed class UserLocationView : IUserLocationView
	{
		public IPlacemarkMapObject Pin { get; } = new PlacemarkMapObject();
		public IPlacemarkMapObject Arrow { get; } = new PlacemarkMapObject();
		public CircleMapObject AccuracyCircle { get; } = new();
	}
}
