/*
 * Mirrors a list of map pins as placemarks on a Yandex map view, reaching its handler only through
 * a weak reference. AddPins removes every placemark recorded in PinsMap, then adds one placemark
 * per pin and records each placemark-to-pin pair. ClearPins does only the removal. Both return
 * early when the handler has been collected or has no MAUI context.
 */
using CoreGraphics;
using YandexMapKit.Maui.CoreMaps.Core;
using YandexMapKit.Maui.Handlers.Map;
using YandexMapsMobile;

namespace YandexMapKit.Maui;

public class MauiYMKMapView(IMapHandler handler, CGRect frame, bool vulkanPreferred)
    : YMKMapView(frame, vulkanPreferred, false)
{
    /// <summary>
    /// Weak, so this view does not keep its handler alive.
    /// </summary>
    private WeakReference<IMapHandler>? _handlerRef = new (handler);
    internal Dictionary<YMKPlacemarkMapObject, IMapPin> PinsMap { get; } = new ();

    internal IMapHandler? Handler
    {
        get
        {
            _handlerRef.TryGetTarget(out var handler);
            return handler;
        }
        // A null assignment is ignored and keeps the previous reference.
        set { if (value is not null) _handlerRef = new WeakReference<IMapHandler>(value); }
    }

    internal void AddPins(System.Collections.IList pins)
    {
        _handlerRef.TryGetTarget(out var handler);
        var mauiContext = handler?.MauiContext;
        if (mauiContext is null) return;

        // Removal goes through the handler's platform view map, not through this instance
        // directly.
        foreach (var placemark in PinsMap)
            handler.PlatformView.MapWindow.Map.MapObjects.RemoveWithMapObject(placemark.Key);

        PinsMap.Clear();

        foreach (IMapPin pin in pins)
        {
            var yandexPlacemark = handler.PlatformView.MapWindow.Map.MapObjects.AddPlacemark();
            // A pin without a location is placed at latitude 0, longitude 0.
            yandexPlacemark.Geometry = YMKPoint.PointWithLatitude(pin.Location?.Latitude ?? 0, pin.Location?.Longitude ?? 0);

            if (mauiContext is not null && pin.Icon is ImageSource icon)
            {
                icon
                    .GetPlatformImageAsync(mauiContext)
                    .ContinueWith(task =>
                    {
                        // Failed or cancelled icon loads leave the placemark with its default
                        // icon.
                        if (!task.IsCompletedSuccessfully)
                            return;

                        // The continuation may run off the main thread, so the icon is applied
                        // there instead.
                        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                        {
                            var iconImage = task.Result?.Value;
                            if (iconImage is not null)
                                yandexPlacemark.SetIconWithImage(iconImage);
                        });
                    }, TaskContinuationOptions.AttachedToParent);
            }

            PinsMap.Add(yandexPlacemark, pin);
        }
    }

    internal void ClearPins()
    {
        _handlerRef.TryGetTarget(out var handler);
        var mauiContext = handler?.MauiContext;
        if (mauiContext is null) return;

        foreach (var placemark in PinsMap)
            handler.PlatformView.MapWindow.Map.MapObjects.RemoveWithMapObject(placemark.Key);

        PinsMap.Clear();
    }
}
