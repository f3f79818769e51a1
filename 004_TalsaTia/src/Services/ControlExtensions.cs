/*
 * Provides a string "Tag" attached property for any bindable object, with an empty-string default,
 * and a helper that finds the nearest ancestor of a given view type.
 */
using Xamarin.Forms;

namespace TalsaTia.Services
{
    public class ControlExtensions
    {
        public static readonly BindableProperty TagProperty =
            BindableProperty.Create("Tag", typeof(string), typeof(ControlExtensions), string.Empty,
            defaultBindingMode: BindingMode.OneWay, propertyChanged: null);

        public static string GetTag(BindableObject bindable)
        {
            return (string)bindable.GetValue(TagProperty);
        }

        public static void SetTag(BindableObject bindable, string value)
        {
            bindable.SetValue(TagProperty, value);
        }

        /// <summary>
        /// Checks parents only, never the control itself. If an ancestor is neither T nor a View,
        /// the cast yields null and the loop ends, returning null.
        /// </summary>
        public static T GatParent<T>(View control) where T : View
        {
            while (control?.Parent != null)
            {
                if (control.Parent is T parent)
                    return parent;
                control = control.Parent as View;
            }
            return default;
        }
    }
}
