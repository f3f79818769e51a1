/*
 * Gives CustomFrame separate rounding per corner on Android by writing its four CornerRadius
 * values, converted to pixels, into the frame's GradientDrawable background. The radii are applied
 * when a new element attaches and again whenever a property named CornerRadius changes. Both paths
 * catch every exception and drop it, so a failure leaves the frame with the corners the base
 * renderer drew.
 */
using Android.Content;
using TalsaTia.Controls;
using TalsaTia.Droid.CustomRenderers;
using System;
using System.ComponentModel;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(CustomFrame), typeof(CustomFrameRenderer))]

namespace TalsaTia.Droid.CustomRenderers
{
    class CustomFrameRenderer : Xamarin.Forms.Platform.Android.AppCompat.FrameRenderer
    {
        public CustomFrameRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Frame> e)
        {
            base.OnElementChanged(e);

            try
            {
                // Control can still be null after the base call, and UpdateCornerRadius
                // dereferences it.
                if (e.NewElement != null && Control != null)
                {
                    UpdateCornerRadius();
                }
            }
            catch (Exception)
            {

            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // The base call sits inside the try, so an exception from the base property
                // handler is also swallowed.
                base.OnElementPropertyChanged(sender, e);

                // Matched by literal property name, so only a property called exactly CornerRadius
                // triggers the update.
                if (e.PropertyName == "CornerRadius")
                {
                    UpdateCornerRadius();
                }
            }
            catch (Exception)
            {

            }
        }

        private void UpdateCornerRadius()
        {
            // Only a GradientDrawable background accepts per-corner radii; with any other
            // background type the corners are left as they are.
            Android.Graphics.Drawables.GradientDrawable background = Control.Background as Android.Graphics.Drawables.GradientDrawable;
            if (background != null)
            {
                // Null when the element is not a CustomFrame, and the method then returns without
                // changes.
                var cornerRadius = (Element as CustomFrame)?.CornerRadius;

                if (!cornerRadius.HasValue) return;

                // ToPixels scales device-independent units by the screen density; for example, 8
                // at density 2.0 gives 16 pixels.
                float topLeftCornerSize = Context.ToPixels(cornerRadius.Value.TopLeft);
                float topRightCornerSize = Context.ToPixels(cornerRadius.Value.TopRight);
                float bottomLeftCornerSize = Context.ToPixels(cornerRadius.Value.BottomLeft);
                float bottomRightCornerSize = Context.ToPixels(cornerRadius.Value.BottomRight);

                // Each corner gets the same x and y radius, so every corner is a circular arc. The
                // array order runs clockwise, with bottom-right before bottom-left.
                float[] outerRadii = {
            topLeftCornerSize, topLeftCornerSize, // Top Left
            topRightCornerSize, topRightCornerSize, // Top Right
            bottomRightCornerSize, bottomRightCornerSize, // Bottom Right
            bottomLeftCornerSize, bottomLeftCornerSize  // Bottom Left
      };

                background.SetCornerRadii(outerRadii);
            }
        }
    }
}
