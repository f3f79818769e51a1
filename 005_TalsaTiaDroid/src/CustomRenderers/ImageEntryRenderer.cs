/*
 * Renders ImageEntry on Android as an EditText with an optional drawable beside the text and a
 * tinted underline. On the first attach, the image name is resolved to a drawable resource, scaled
 * to the element's ImageWidth and ImageHeight (doubled on phones) and placed left or right
 * according to ImageAlignment. The background is then tinted with LineColor. The element is kept
 * in a field because GetDrawable reads its size from it.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidX.Core.Content;
using TalsaTia.Controls;
using TalsaTia.Droid.CustomRenderers;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(ImageEntry), typeof(ImageEntryRenderer))]

namespace TalsaTia.Droid.CustomRenderers
{
    public class ImageEntryRenderer : EntryRenderer
    {
        private Controls.ImageEntry element;

        public ImageEntryRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Entry> e)
        {
            base.OnElementChanged(e);

            // Setup runs only on the first attach. A reused renderer (OldElement set) or a detach
            // (NewElement null) keeps its current drawables.
            if (e.OldElement != null || e.NewElement == null)
            {
                return;
            }

            element = (Controls.ImageEntry)Element;

            var control = Control;

            // With no image name no compound drawable is set, but the padding and tint below still
            // apply.
            if (!string.IsNullOrEmpty(element.Image))
            {
                // An alignment value other than Left or Right places no drawable.
                switch (element.ImageAlignment)
                {
                    case ImageAlignment.Left:
                        control.SetCompoundDrawablesWithIntrinsicBounds(GetDrawable(element.Image), null, null, null);
                        break;
                    case ImageAlignment.Right:
                        control.SetCompoundDrawablesWithIntrinsicBounds(null, null, GetDrawable(element.Image), null);
                        break;
                }
            }

            // Gap in pixels between the drawable and the text.
            control.CompoundDrawablePadding = 25;

            // SrcAtop paints LineColor only over the background's opaque pixels, which recolors
            // the underline without filling the transparent areas.
            var colorFilter = new PorterDuffColorFilter(element.LineColor.ToAndroid(), PorterDuff.Mode.SrcAtop);
            Control.Background.SetColorFilter(colorFilter);
        }

        private BitmapDrawable GetDrawable(string imageEntryImage)
        {
            // The resource is looked up by name at runtime, so Image must match the name of a
            // drawable in the app package.
            var resId = Resources.GetIdentifier(imageEntryImage, "drawable", Context.PackageName);
            var drawable = ContextCompat.GetDrawable(Context, resId);
            var bitmap = ((BitmapDrawable)drawable).Bitmap;

            // For example, ImageWidth 20 and ImageHeight 20 give a 40x40 bitmap on a phone and a
            // 20x20 bitmap on any other idiom.
            var sizeMultiplier = Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Phone ? 2 : 1;

            return new BitmapDrawable(Resources, Bitmap.CreateScaledBitmap(bitmap, element.ImageWidth * sizeMultiplier, element.ImageHeight * sizeMultiplier, true));
        }
    }
}
