using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TalsaTia
{
    /// <summary>
    /// Small shared helpers: parsing, resources and list extensions.
    /// </summary>
    public static class Utils
    {
        private static readonly Random _random = new Random();

        /// <summary>
        /// The parsed date, or null when the text is not a date.
        /// </summary>
        public static DateTime? GetSafeDate(string date)
        {
            return DateTime.TryParse(date, out var result) ? result : (DateTime?)null;
        }

        /// <summary>
        /// The parsed number, or def when the text is not a number.
        /// </summary>
        public static int GetSafeInt(this string s, int def)
        {
            return int.TryParse(s, out var result) ? result : def;
        }

        /// <summary>
        /// Month number (1-12) of an English month name such as "March"; 0 when it is not one.
        /// </summary>
        public static int GetMonthNumber(string monthName)
        {
            var names = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;
            for (int i = 0; i < 12; i++)
            {
                if (string.Equals(names[i], monthName?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            }
            return 0;
        }

        /// <summary>
        /// Bytes of a resource embedded in this assembly, or null when there is none.
        /// </summary>
        public static byte[] ImageDataFromResource(string resourcePath)
        {
            using (Stream stream = typeof(Utils).Assembly.GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                    return null;

                var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// A date for display, such as "5 March 2026".
        /// </summary>
        public static string GetReadbleDate(DateTime date)
        {
            return date.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text with its first letter in upper case, e.g. "active" gives "Active".
        /// </summary>
        public static string FirstCharToUpper(string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// True on an Android device made by Xiaomi.
        /// </summary>
        public static bool IsAndroidXiaomi()
        {
            return Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android
                && string.Equals(Xamarin.Essentials.DeviceInfo.Manufacturer, "Xiaomi", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the screen is narrower than the given width in points.
        /// </summary>
        public static bool IsScreenWidthLess(int width)
        {
            return Services.Sizing.WidthInPoints < width;
        }

        /// <summary>
        /// True when the screen is the given width in points wide.
        /// </summary>
        public static bool IsScreenWidth(int width)
        {
            return Math.Abs(Services.Sizing.WidthInPoints - width) < 1;
        }

        /// <summary>
        /// True on an iPhone 5/SE sized screen (320 points wide).
        /// </summary>
        public static bool IsIPhoneSE()
        {
            return Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS && IsScreenWidthLess(321);
        }

        /// <summary>
        /// True on an iPhone with the tall screen of the iPhone X and later (812 points or more).
        /// </summary>
        public static bool IsIPhoneXorLater()
        {
            return Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS && Services.Sizing.HeightInPoints >= 812;
        }

        /// <summary>
        /// Seconds as "m:ss", or "h:mm:ss" from one hour on.
        /// </summary>
        public static string GetReadableTime(double seconds)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0, (int)seconds));
            return time.Hours > 0 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
        }

        /// <summary>
        /// Month number as two digits, e.g. 8 gives "08".
        /// </summary>
        public static string GetMonthNumberStr(int monthNumber)
        {
            return monthNumber.ToString("00");
        }

        public static System.Collections.ObjectModel.ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
        {
            return new System.Collections.ObjectModel.ObservableCollection<T>(source);
        }

        /// <summary>
        /// Shuffles the list in place (Fisher-Yates).
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = _random.Next(i + 1);
                var tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }
    }
}
