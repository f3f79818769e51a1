/*
 * Lets views set Margin, WidthRequest and HeightRequest through attached string properties holding
 * comma-separated numbers. A number can be fixed points, a percentage of the screen, or, for the
 * Relative variants, a value on a design canvas of 375 by 670 by default that is scaled to the
 * real screen. Each property's change callback parses the new string at once and writes the result
 * onto the view; nothing is recomputed later. IsOval rounds a BoxView from its current
 * WidthRequest, so a size property must be applied before it. Screen width and height in
 * device-independent units are captured once, in the static constructor.
 */
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TalsaTia.Services
{
    public static class Sizing
    {
        /// <summary>
        /// Takes up to four entries in Thickness order (left, top, right, bottom); entries ending
        /// in % are a percent of screen width for left and right and of screen height for top and
        /// bottom.
        /// </summary>
        public static BindableProperty MarginProperty =
                BindableProperty.CreateAttached(
                    "Margin",
                    typeof(string),
                    typeof(Nullable),
                    defaultValue: null,
                    defaultBindingMode: BindingMode.OneWay,
                    propertyChanged: OnMarginChanged);
        /// <summary>
        /// Takes up to four design-canvas values; positive ones are multiplied by ScaleX (left,
        /// right) or ScaleY (top, bottom).
        /// </summary>
        public static BindableProperty MarginRelativeProperty =
                BindableProperty.CreateAttached(
                    "MarginRelative",
                    typeof(string),
                    typeof(Nullable),
                    defaultValue: null,
                    defaultBindingMode: BindingMode.OneWay,
                    propertyChanged: OnMarginRelativeChanged);

        /// <summary>
        /// Takes "width,height" as points or as percentages of WidthInPoints and HeightInPoints.
        /// </summary>
        public static BindableProperty SizeProperty =
            BindableProperty.CreateAttached(
                "Size",
                typeof(string),
                typeof(Nullable),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnSizeChanged);

        public static BindableProperty SizeRelativeProperty =
            BindableProperty.CreateAttached(
                "SizeRelative",
                typeof(string),
                typeof(Nullable),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnSizeRelativeChanged);

        public static BindableProperty IsOvalProperty =
            BindableProperty.CreateAttached(
                "IsOval",
                typeof(bool),
                typeof(Nullable),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnIsOvalChanged);

        /// <summary>
        /// One value is used as both width and height; a percentage is always of the screen width,
        /// so the view stays square.
        /// </summary>
        public static BindableProperty SizeSquareProperty =
            BindableProperty.CreateAttached(
                "SizeSquare",
                typeof(string),
                typeof(Nullable),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnSizeSquareChanged);

        /// <summary>
        /// Pixel width divided by display density; for example, 1080 pixels at density 2.625 gives
        /// about 411.4.
        /// </summary>
        public static double WidthInPoints { get; }

        public static double HeightInPoints { get; }

        /// <summary>
        /// Design-canvas size that relative values are written against; changing it alters ScaleX
        /// and ScaleY for every later parse.
        /// </summary>
        public static double DefaultRelativeWidth { get; set; } = 375d;
        public static double DefaultRelativeHeight { get; set; } = 670d;

        static Sizing()
        {
            var display = DeviceDisplay.MainDisplayInfo;
            WidthInPoints = display.Width / display.Density;
            HeightInPoints = display.Height / display.Density;
        }

        public static string GetMargin(BindableObject view)
        {
            return (string)view.GetValue(MarginProperty);
        }

        public static void SetMargin(BindableObject view, string margin)
        {
            view.SetValue(MarginProperty, margin);
        }

        private static void OnMarginChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Bindables that are not Views are ignored.
            if (!(bindable is View view))
            {
                return;
            }
            view.Margin = ParseMargin(newValue as string);
        }

        private static Thickness ParseMargin(string value)
        {
            // Reads the display afresh on each call, unlike the size parsers, which use the cached
            // WidthInPoints and HeightInPoints.
            var display = DeviceDisplay.MainDisplayInfo;
            double displayWidth = display.Width / display.Density;
            double displayHeight = display.Height / display.Density;

            // Empty entries are removed before indexing, so "10,,5" sets left 10 and top 5, not
            // right 5; missing entries stay 0, and a fifth entry would index past the four-slot
            // array.
            var parts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[4];

            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i].Trim();
                if (!part.Contains("%"))
                {
                    values[i] = double.Parse(part, CultureInfo.InvariantCulture);
                }
                else
                {
                    var percent = double.Parse(part.Replace("%", ""), CultureInfo.InvariantCulture);
                    // Even indexes are left and right, so they scale by width; on a 400 by 800
                    // screen, "10,5%,10,0" gives left 10, top 40, right 10, bottom 0.
                    if (i % 2 == 0)
                    {
                        values[i] = (percent / 100) * displayWidth;
                    }
                    else
                    {
                        values[i] = (percent / 100) * displayHeight;
                    }
                }
            }

            return new Thickness(values[0], values[1], values[2], values[3]);
        }

        public static string GetMarginRelative(BindableObject view)
        {
            return (string)view.GetValue(MarginRelativeProperty);
        }

        public static void SetMarginRelative(BindableObject view, string margin)
        {
            view.SetValue(MarginRelativeProperty, margin);
        }

        private static void OnMarginRelativeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is View view))
            {
                return;
            }
            view.Margin = ParseMarginRelative(newValue as string);
        }

        private static Thickness ParseMarginRelative(string value)
        {
            var display = DeviceDisplay.MainDisplayInfo;
            double displayWidth = display.Width / display.Density;
            double displayHeight = display.Height / display.Density;

            var parts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[4];

            for (var i = 0; i < parts.Length; i++)
            {
                string margin = parts[i].Trim();
                double val = double.Parse(margin,CultureInfo.InvariantCulture);
                // Zero and negative values are kept unscaled, so a negative margin keeps its exact
                // size while positive ones grow with the screen.
                if (val <= 0)
                {
                    values[i] = val;
                }
                else if (i % 2 == 0)
                {
                    // On a 414-wide screen, 20 becomes 20 × 414 / 375 = 22.08.
                    values[i] = (val) * ScaleX;
                }
                else
                {
                    values[i] = (val) * ScaleY;
                }
            }

            return new Thickness(values[0], values[1], values[2], values[3]);
        }

        public static string GetSize(BindableObject view)
        {
            return (string)view.GetValue(SizeProperty);
        }

        public static void SetSize(BindableObject view, string Size)
        {
            view.SetValue(SizeProperty, Size);
        }

        private static void OnSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is View view))
            {
                return;
            }
            // With a single entry the height stays 0, so HeightRequest is set to 0.
            var (width, height) = ParseSize(newValue as string);
            view.WidthRequest = width;
            view.HeightRequest = height;
        }

        private static (double width, double height) ParseSize(string value)
        {
            var parts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[2];

            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i].Trim();
                if (!part.Contains("%"))
                {
                    values[i] = double.Parse(part, CultureInfo.InvariantCulture);
                }
                else
                {
                    var percent = double.Parse(part.Replace("%", ""), CultureInfo.InvariantCulture);
                    // For example, "50%,100" on a 400-wide screen gives width 200 and height 100.
                    if (i == 0)
                    {
                        values[i] = (percent / 100) * WidthInPoints;
                    }
                    else
                    {
                        values[i] = (percent / 100) * HeightInPoints;
                    }
                }
            }

            return (values[0], values[1]);
        }

        public static string GetSizeRelative(BindableObject view)
        {
            return (string)view.GetValue(SizeRelativeProperty);
        }

        public static void SetSizeRelative(BindableObject view, string SizeRelative)
        {
            view.SetValue(SizeRelativeProperty, SizeRelative);
        }

        private static void OnSizeRelativeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is View view))
            {
                return;
            }
            var (width, height) = ParseSizeRelative(newValue as string);
            view.WidthRequest = width;
            view.HeightRequest = height;
        }

        public static (double width, double height) ParseSizeRelative(string value)
        {
            var parts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[2];

            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i].Trim();
                double val = 0;
                // An entry that does not parse shows an alert with the entry and the error
                // message, then counts as 0 and parsing goes on with the next entry.
                try
                {
                   val = double.Parse(part, CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    App.Alert(part + " - " + ex.Message, "Information", "OK");
                }

                // Values of zero or less pass through unscaled, so -1, which Xamarin.Forms treats
                // as no size request, stays -1.
                if (val <= 0)
                {
                    values[i] = val;
                }
                else if (i == 0)
                {
                    // On a 414 by 736 screen, "100,50" gives a width of 100 × 1.104 = 110.4 and a
                    // height of 50 × 736 / 670, about 54.9.
                    values[i] = (val) * ScaleX;
                }
                else
                {
                    values[i] = (val) * ScaleY;
                }
            }

            return (values[0], values[1]);
        }

        public static bool GetIsOval(BindableObject view)
        {
            return (bool)view.GetValue(IsOvalProperty);
        }

        public static void SetIsOval(BindableObject view, bool isOval)
        {
            view.SetValue(IsOvalProperty, isOval);
        }

        private static void OnIsOvalChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is BoxView view))
            {
                return;
            }
            // Only true sets the radius; false leaves any earlier CornerRadius in place.
            if (newValue as bool? == true)
            {
                // Half the requested width makes a circle only when the view is square and
                // WidthRequest is already set.
                view.CornerRadius = (view.WidthRequest / 2);
            }

        }

        public static string GetSizeSquare(BindableObject view)
        {
            return (string)view.GetValue(SizeSquareProperty);
        }

        public static void SetSizeSquare(BindableObject view, string size)
        {
            view.SetValue(SizeSquareProperty, size);
        }

        private static void OnSizeSquareChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is Xamarin.Forms.View view))
            {
                return;
            }
            var size = ParseSizeSquare(newValue as string);
            view.WidthRequest = size;
            view.HeightRequest = size;
        }

        private static double ParseSizeSquare(string value)
        {
            var parts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Entries after the first are ignored.
            var part = parts[0].Trim();
            double size = -1;
            if (!part.Contains("%"))
            {
                size = double.Parse(part, CultureInfo.InvariantCulture);
            }
            else
            {
                var percent = double.Parse(part.Replace("%", ""), CultureInfo.InvariantCulture);
                size = (percent / 100) * WidthInPoints;
            }

            return size;
        }



        /// <summary>
        /// Ratio of real screen width to the design width; 414 / 375 = 1.104.
        /// </summary>
        private static double ScaleX => (WidthInPoints / DefaultRelativeWidth);
        private static double ScaleY => (HeightInPoints / DefaultRelativeHeight);

        /// <summary>
        /// The width scale that relative sizes use.
        /// </summary>
        public static double GetScale() => ScaleX;
    }
}
