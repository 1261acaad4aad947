// Stand-in for Android (Mono.Android), which cannot be had without the Android workload: only the
// members that the library and its example call. Drawing is a renderer's work, so Canvas and Paint
// keep only what the code reads back.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Threading;
using Android.Content;
using Android.Graphics;
using Android.OS;

namespace Java.Lang
{
	/// <summary>
	/// The base of the Java peers.
	/// </summary>
	public class Object : IDisposable
	{
		public virtual void Dispose()
		{
		}
	}
}

namespace Java.Lang.Ref
{
	/// <summary>
	/// Holds its referent weakly; once disposed it gives nothing.
	/// </summary>
	public sealed class WeakReference(Java.Lang.Object referent) : Java.Lang.Object
	{
		System.WeakReference<Java.Lang.Object>? _referent = new(referent);

		public Java.Lang.Object? Get() => _referent is not null && _referent.TryGetTarget(out var target) ? target : null;

		public override void Dispose() => _referent = null;
	}
}

namespace _Microsoft.Android.Resource.Designer
{
	public partial class Resource
	{
	}
}

namespace Android.Content
{
	public class Context : Java.Lang.Object
	{
	}
}

namespace Android.App
{
	public class Activity : Context
	{
	}
}

namespace Android.OS
{
	/// <summary>
	/// A thread's message queue. Android gives the main thread one at start; here every thread that
	/// asks has one, and the host runs it with RunUntil, as Android's main loop would.
	/// </summary>
	public sealed class Looper
	{
		[ThreadStatic]
		static Looper? s_myLooper;

		readonly Thread _thread = Thread.CurrentThread;
		readonly BlockingCollection<Action> _queue = new();

		public static Looper MyLooper() => s_myLooper ??= new Looper();

		public bool IsCurrentThread => Thread.CurrentThread == _thread;

		public bool Post(Action action)
		{
			_queue.Add(action);
			return true;
		}

		/// <summary>
		/// Runs the calling thread's messages, those posted meanwhile too, until done() holds or the
		/// timeout passes; returns done(). Work on other threads may end without posting here, so the
		/// wait for the next message is cut into short slices.
		/// </summary>
		public static bool RunUntil(Func<bool> done, int timeoutMs = 5000)
		{
			var looper = MyLooper();
			var deadline = Environment.TickCount64 + timeoutMs;
			while (true)
			{
				while (looper._queue.TryTake(out var action))
					action();
				if (done() || Environment.TickCount64 >= deadline)
					return done();
				if (looper._queue.TryTake(out var next, 10))
					next();
			}
		}
	}
}

namespace Android.Util
{
	public sealed class DisplayMetrics
	{
		public float Density { get; set; } = 1f;
	}
}

namespace Android.Content.Res
{
	public sealed class Resources
	{
		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new();
	}
}

namespace Android.Views
{
	public class View : Java.Lang.Object
	{
		readonly Looper _looper = Looper.MyLooper();

		public View(Context context)
		{
		}

		public int Width { get; private set; }
		public int Height { get; private set; }
		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }
		public Android.Content.Res.Resources Resources { get; } = new();

		public event EventHandler<LayoutChangeEventArgs>? LayoutChange;

		/// <summary>
		/// Takes the size of the specs (the mode bits aside) as the measured size.
		/// </summary>
		public void Measure(int widthMeasureSpec, int heightMeasureSpec)
		{
			MeasuredWidth = widthMeasureSpec & 0x3FFFFFFF;
			MeasuredHeight = heightMeasureSpec & 0x3FFFFFFF;
		}

		/// <summary>
		/// The layout pass: gives the view its bounds and tells the layout-change listeners.
		/// </summary>
		public void Layout(int l, int t, int r, int b)
		{
			Width = r - l;
			Height = b - t;
			LayoutChange?.Invoke(this, new LayoutChangeEventArgs());
		}

		/// <summary>
		/// Queues the action on the looper of the thread that created the view.
		/// </summary>
		public bool Post(Action action) => _looper.Post(action);

		public sealed class LayoutChangeEventArgs : EventArgs
		{
		}
	}
}

namespace Android.Graphics
{
	public readonly struct Color(int argb)
	{
		readonly int _argb = argb;

		public static Color White => Rgb(255, 255, 255);

		public static Color Rgb(int red, int green, int blue) => new(unchecked((int)0xFF000000) | red << 16 | green << 8 | blue);

		public static implicit operator int(Color color) => color._argb;
	}

	/// <summary>
	/// A bitmap's size; its pixels are a renderer's.
	/// </summary>
	public sealed class Bitmap(int width, int height) : Java.Lang.Object
	{
		public int Width => width;
		public int Height => height;

		public static Bitmap CreateBitmap(int width, int height, Config config) => new(width, height);

		public sealed class Config
		{
			public static Config Argb8888 { get; } = new();
		}
	}

	public static class BitmapFactory
	{
		static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];

		/// <summary>
		/// Reads a PNG's size from its header (the signature, then the IHDR chunk); anything else is no
		/// image and gives null.
		/// </summary>
		public static Bitmap? DecodeByteArray(byte[] data, int offset, int length)
		{
			var png = data.AsSpan(offset, length);
			return png.Length >= 24 && png[..8].SequenceEqual(PngSignature) && png[12..16].SequenceEqual("IHDR"u8)
				? new Bitmap(BinaryPrimitives.ReadInt32BigEndian(png[16..]), BinaryPrimitives.ReadInt32BigEndian(png[20..]))
				: null;
		}
	}

	public sealed class Canvas(Bitmap bitmap) : Java.Lang.Object
	{
		public int Width => bitmap.Width;
		public int Height => bitmap.Height;

		public void DrawCircle(float cx, float cy, float radius, Paint paint)
		{
		}

		public void DrawText(string text, float x, float y, Paint paint)
		{
		}
	}

	[Flags]
	public enum PaintFlags
	{
		AntiAlias = 1
	}

	public sealed class Paint : Java.Lang.Object
	{
		public Paint(PaintFlags flags)
		{
		}

		public Color Color { get; set; }
		public float TextSize { get; set; }
		public Align TextAlign { get; set; }

		// A plain sans face: the ascent above the baseline and the descent below it are fixed shares
		// of the text size.
		public float Ascent() => -0.8f * TextSize;

		public float Descent() => 0.2f * TextSize;

		public enum Align
		{
			Center
		}
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
		public virtual int IntrinsicWidth => -1;
		public virtual int IntrinsicHeight => -1;

		public void SetBounds(int left, int top, int right, int bottom)
		{
		}

		public abstract void Draw(Canvas canvas);
	}

	public class BitmapDrawable(Bitmap? bitmap) : Drawable
	{
		public Bitmap? Bitmap => bitmap;

		public override void Draw(Canvas canvas)
		{
		}
	}
}
