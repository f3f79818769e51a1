/*
 * Tints the progress track and thumb of each CustomSlider on Android with one fixed hex color,
 * applied when an element is attached.
 */
using Android.Content;
using Android.Graphics;
using TalsaTia.Droid.CustomRenderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(TalsaTia.Controls.CustomSlider), typeof(CustomSliderRenderer))]

namespace TalsaTia.Droid.CustomRenderers
{
    public class CustomSliderRenderer : SliderRenderer
    {
        public CustomSliderRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Slider> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                var color = "#5694AE";
                // SrcIn keeps each drawable's alpha shape and replaces its colors with the tint,
                // so the track and thumb become flat shapes in that single color.
                Control.ProgressDrawable.SetColorFilter(Xamarin.Forms.Color.FromHex(color).ToAndroid(), PorterDuff.Mode.SrcIn);
                Control.Thumb.SetColorFilter(Xamarin.Forms.Color.FromHex(color).ToAndroid(), PorterDuff.Mode.SrcIn);
            }
        }
    }
}
