/*
 * Reflection and JSON helpers used by the response models: Clone deep-copies an object through a
 * JSON round-trip, Map copies same-named properties between objects, and Dump renders an object as
 * text through ObjectDumper.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace TalsaTia.APIClient
{
    public static class ObjectHelpers
    {
        /// <summary>
        /// Only members that Json.NET serializes and can set again survive the copy.
        /// </summary>
        public static T Clone<T>(this T source)
        {
            var serialized = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<T>(serialized);
        }

        public static T Map<T, TU>(this T target, TU source, Func<object, string, bool> pred = null) where T : class
        {
            var tProps = target.GetType().GetProperties().ToList();
            foreach (var tProp in tProps)
            {
                // Names are matched on the runtime types, not on T and TU. Property types are not
                // compared, so a same-named property of an incompatible type makes SetValue throw,
                // and source must not be null.
                var sProp = source.GetType().GetProperty(tProp.Name);
                if (sProp != null && tProp.CanWrite)
                {
                    var value = sProp.GetValue(source, null);
                    // pred gets the value and the property name; returning false skips that
                    // property, so (v, n) => v != null keeps the target's value wherever the
                    // source holds null.
                    if (pred == null || pred(value, tProp.Name))
                        target.GetType().GetProperty(tProp.Name).SetValue(target, value, null);
                }
            }
            return target;
        }

        public static string Dump(this object obj)
        {
            var sb = new StringBuilder();
            var sw = new System.IO.StringWriter(sb);
            ObjectDumper.Write(obj, 0, sw);
            return sb.ToString();
        }
    }
}
