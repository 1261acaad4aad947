/*
 * Declares the property and command mappers that route IMap changes and commands to the static Map
 * methods of the platform part, and a constructor that installs both; a Pins change goes through
 * MapPins to AttachPins.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Handlers;
using YandexMapKit.Maui.CoreMaps.Core;

namespace YandexMapKit.Maui.Handlers.Map;

public partial class MapHandler : IMapHandler
{
	/// <summary>
	/// All four clustering keys share MapClustering, which rebuilds every placemark.
	/// </summary>
	public static IPropertyMapper<IMap, IMapHandler> Mapper =
		new PropertyMapper<IMap, IMapHandler>(ViewHandler.ViewMapper)
		{
			[nameof(IMap.IsClusteringEnabled)] = MapClustering,
			[nameof(IMap.ClusterRadius)] = MapClustering,
			[nameof(IMap.ClusterMinZoom)] = MapClustering,
			[nameof(IMap.ClusterIconFactory)] = MapClustering,
			[nameof(IMap.ViewportPadding)] = MapViewportPadding,
			[nameof(IMap.MapType)] = MapMapType,
			[nameof(IMap.IsShowingUser)] = MapIsShowingUser,
			[nameof(IMap.IsScrollEnabled)] = MapIsScrollEnabled,
			[nameof(IMap.IsRotateEnabled)] = MapIsRotateEnabled,
			[nameof(IMap.IsZoomEnabled)] = MapIsZoomEnabled,
			[nameof(IMap.IsTiltEnabled)] = MapIsTiltEnabled,
			[nameof(IMap.IsTrafficEnabled)] = MapIsTrafficEnabled,
			[nameof(IMap.IsNightModeEnabled)] = MapIsNightModeEnabled,
			[nameof(IMap.Pins)] = MapPins,
			[nameof(IMap.UserIcon)] = MapUserIcon
		};

	/// <summary>
	/// Each command passes an argument that the target method type-checks, ignoring arguments of
	/// other types.
	/// </summary>
	public static CommandMapper<IMap, IMapHandler> CommandMapper =
		new(ViewHandler.ViewCommandMapper)
		{
			[nameof(IMap.FocusOn)] = MapFocusOn,
			[nameof(IMap.ZoomBy)] = MapZoomBy,
			[nameof(IMap.MoveToRegion)] = MapMoveToRegion
		};

	public MapHandler() : base(Mapper, CommandMapper)
	{
	}

	IMap IMapHandler.VirtualView => VirtualView;

	Com.Yandex.Mapkit.Mapview.MapView IMapHandler.PlatformView => PlatformView;

	/// <summary>
	/// Handlers that are not a MapHandler are ignored.
	/// </summary>
	static void MapPins(IMapHandler handler, IMap map)
	{
		if (handler is MapHandler platformHandler)
		{
			platformHandler.AttachPins(map);
		}
	}
}
