/*
 * Measures how tall a block of text would render on Android when wrapped to a given width. It lays
 * out an off-screen TextView with the requested font and pixel size and reads the measured height.
 * A named typeface is created once and then cached.
 */
using Android.App;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(TalsaTia.Droid.Dependencies.TextMeterImplementation))]

namespace TalsaTia.Droid.Dependencies
{
    public class TextMeterImplementation : ITextMeter
    {
        public double MeasureTextSize(string text, double width, double fontSize, string fontName = null)
        {
            TextView textView = new TextView(Android.App.Application.Context);
            textView.Typeface = GetTypeface(fontName);
            textView.SetText(text, TextView.BufferType.Normal);
            textView.SetTextSize(Android.Util.ComplexUnitType.Px, (float) fontSize);
            // AtMost lets the text wrap at the given pixel width, and the unspecified height spec
            // lets the view grow tall enough for every line.
            int widthSpec = View.MeasureSpec.MakeMeasureSpec((int) width, MeasureSpecMode.AtMost);
            int heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
            textView.Measure(widthSpec, heightSpec);
            int heightPx = textView.MeasuredHeight; //height in pixels
            return heightPx;
        }

        /// <summary>
        /// Filled on the first call with a non-null font name and reused after that; a null name
        /// bypasses it and uses the default typeface.
        /// </summary>
        private Typeface textTypeface;

        private Typeface GetTypeface(string fontName)
        {
            if (fontName == null)
            {
                return Android.Graphics.Typeface.Default;
            }

            if (textTypeface == null)
            {
                textTypeface = Android.Graphics.Typeface.Create(fontName, TypefaceStyle.Normal);
            }

            return textTypeface;
        }
    }
}
