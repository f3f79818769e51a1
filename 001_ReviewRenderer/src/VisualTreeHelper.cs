using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ReviewRenderer
{
    public static class VisualTreeHelper
    {
        /// <summary>
        /// Every descendant of root of type T, depth-first, including the views that a ContentView's
        /// ControlTemplate creates.
        /// </summary>
        public static IEnumerable<T> GetChildren<T>(Element root) where T : Element
        {
            return root.Descendants().OfType<T>();
        }
    }
}
