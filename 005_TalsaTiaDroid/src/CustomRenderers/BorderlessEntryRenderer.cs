/*
 * Clears the native EditText background of each BorderlessEntry, which also removes its underline,
 * once when the renderer first attaches to an element.
 */
using Android.Content;
using TalsaTia.Droid.CustomRenderers;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(TalsaTia.Controls.BorderlessEntry), typeof(BorderlessEntryRenderer))]

namespace TalsaTia.Droid.CustomRenderers
{
    public class BorderlessEntryRenderer : EntryRenderer
    {
        public BorderlessEntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Entry> e)
        {
            base.OnElementChanged(e);
            // OldElement is null only on the first attach, so a renderer reused for another
            // element does not clear the background again.
            if (e.OldElement == null)
            {
                Control.Background = null;
            }
        }
    }
}
