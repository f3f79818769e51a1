/*
 * Reads the MainColor application resource on every access and casts it to Color.
 */
using Xamarin.Forms;

namespace TalsaTia {
    public static class GlobalStyle {
        public static Color MainColor => (Color)Application.Current.Resources["MainColor"];
    }
}
