/*
 * Renders any Android Drawable into a Bitmap, reusing a BitmapDrawable's own bitmap and otherwise
 * drawing onto a new ARGB_8888 canvas.
 */
using Android.Graphics;
using Android.Graphics.Drawables;

namespace YandexMapKit.Maui;

public class Helpers
{
    public static Bitmap? DrawableToBitmap(Drawable drawable)
    {
        Bitmap? bitmap = null;
        if (drawable is BitmapDrawable { Bitmap: not null } bitmapDrawable)
        {
            return bitmapDrawable.Bitmap;
        }

        // A size of zero or less cannot back a bitmap, so a 1x1 canvas is used instead.
        if (drawable.IntrinsicWidth <= 0 || drawable.IntrinsicHeight <= 0)
        {
            bitmap = Bitmap.CreateBitmap(1, 1, Bitmap.Config.Argb8888);
        }
        else
        {
            bitmap = Bitmap.CreateBitmap(drawable.IntrinsicWidth, drawable.IntrinsicHeight, Bitmap.Config.Argb8888);
        }
        var canvas = new Canvas(bitmap);
        drawable.SetBounds(0, 0, canvas.Width, canvas.Height);
        drawable.Draw(canvas);

        return bitmap;
    }
}
