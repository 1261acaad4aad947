// Stand-in for MAUI's Android layer, which MAUI leaves out of its plain net10.0 build: the app
// context and activity on Platform, image sources loaded to Android drawables, colours to Android
// colours, and the dispatcher that posts to a thread's Looper. Like the Android platform at app
// start, it installs that dispatcher before any MauiApp is built, when this assembly loads.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.ApplicationModel
{
	public static class AndroidPlatformExtensions
	{
		static readonly Context s_appContext = new();
		static readonly Activity s_activity = new();

		extension(Platform)
		{
			public static Context AppContext => s_appContext;
			public static Activity? CurrentActivity => s_activity;
		}
	}
}

namespace Microsoft.Maui
{
	public static class AndroidImageSourceExtensions
	{
		/// <summary>
		/// Reads a stream or file image and decodes it to a BitmapDrawable; a source that holds no image
		/// gives null.
		/// </summary>
		public static async Task<IImageSourceServiceResult<Drawable>?> GetPlatformImageAsync(this ImageSource imageSource, IMauiContext mauiContext)
		{
			using var stream = imageSource switch
			{
				IStreamImageSource source => await source.GetStreamAsync(),
				IFileImageSource source => File.OpenRead(source.File),
				_ => null
			};
			if (stream is null)
				return null;
			using var bytes = new MemoryStream();
			await stream.CopyToAsync(bytes);
			var bitmap = BitmapFactory.DecodeByteArray(bytes.GetBuffer(), 0, (int)bytes.Length);
			return bitmap is null ? null : new DrawableResult(new BitmapDrawable(bitmap));
		}

		sealed class DrawableResult(Drawable value) : IImageSourceServiceResult<Drawable>
		{
			public Drawable Value => value;
			public bool IsResolutionDependent => false;
			public bool IsDisposed { get; private set; }

			public void Dispose() => IsDisposed = true;
		}
	}
}

namespace Microsoft.Maui.Platform
{
	public static class AndroidColorExtensions
	{
		public static Android.Graphics.Color ToPlatform(this Microsoft.Maui.Graphics.Color color) => new(color.ToInt());
	}
}

namespace Microsoft.Maui.Dispatching
{
	/// <summary>
	/// MAUI's Android dispatcher: it posts to the Looper of the thread it belongs to.
	/// </summary>
	public sealed class LooperDispatcher(Looper looper) : IDispatcher
	{
		public bool IsDispatchRequired => !looper.IsCurrentThread;

		public bool Dispatch(Action action) => looper.Post(action);

		public bool DispatchDelayed(TimeSpan delay, Action action)
		{
			Task.Delay(delay).ContinueWith(_ => looper.Post(action));
			return true;
		}

		public IDispatcherTimer CreateTimer() => throw new NotSupportedException("No dispatcher timer stands in here.");
	}

	sealed class LooperDispatcherProvider : IDispatcherProvider
	{
		[ThreadStatic]
		static IDispatcher? s_dispatcher;

#pragma warning disable CA2255 // The stand-in platform starts with this assembly, as Android's starts with the app.
		[ModuleInitializer]
#pragma warning restore CA2255
		internal static void Install() => DispatcherProvider.SetCurrent(new LooperDispatcherProvider());

		public IDispatcher GetForCurrentThread() => s_dispatcher ??= new LooperDispatcher(Looper.MyLooper());
	}
}
