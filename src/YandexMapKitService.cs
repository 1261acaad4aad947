/*
 * Sets up the Yandex MapKit SDK with an API key and the Android application context, then
 * registers MapHandler so MAUI renders Map views through it.
 */
using Com.Yandex.Mapkit;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Hosting;
using YandexMapKit.Maui.CoreMaps.Primitives;
using YandexMapKit.Maui.Handlers.Map;
using YandexMapKit.Maui.Views;

namespace YandexMapKit.Maui;

public static class YandexMapKitService
{
    public static void Initialize(string apiKey)
    {
        MapKitFactory.SetApiKey(apiKey);
        MapKitFactory.Initialize(Platform.AppContext);
    }

}

public static class YandexMapKitMauiAppBuilderExtensions
{
    public static MauiAppBuilder UseYandexMapKit(this MauiAppBuilder builder, string apiKey)
    {
        // Initialization runs at once, while the app is still being built, ahead of any handler
        // creating a map view.
        YandexMapKitService.Initialize(apiKey);
        
        builder.ConfigureMauiHandlers(handlers =>
        {
            handlers.AddHandler(typeof(Views.Map), typeof(MapHandler));
        });

        return builder;
    }
}
