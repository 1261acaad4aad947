/*
 * Types a map handler's views as IMap and the native MapView.
 */
using Com.Yandex.Mapkit.Mapview;
using Microsoft.Maui;

namespace YandexMapKit.Maui.CoreMaps.Core;

public interface IMapHandler : IViewHandler
{
	new IMap VirtualView { get; }
	new MapView PlatformView { get; }
}
