/*
 * Writes an object tree as indented text: the public Write starts at level 0 and the private
 * overload recurses, indenting four spaces per level. Scalars print as one line, lists print each
 * item, and other objects print a name=value line per public field or plain property. Nested
 * values are expanded only while level is below depth, so depth 0 shows the top level alone.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace TalsaTia.APIClient
{
    /// <summary>
    /// Writes an object's public fields and properties as text, one per line, following nested
    /// objects and lists down to the given depth.
    /// </summary>
    public static class ObjectDumper
    {
        public static void Write(object element, int depth, TextWriter log)
        {
            Write(element, depth, log, 0);
        }

        static void Write(object element, int depth, TextWriter log, int level)
        {
            var indent = new string(' ', level * 4);
            // Strings are IEnumerable, so this test must come before the list test, or a string
            // would print one character per line.
            if (element == null || element is ValueType || element is string)
            {
                log.WriteLine(indent + Format(element));
                return;
            }
            if (element is IEnumerable list)
            {
                foreach (var item in list)
                {
                    if (item == null || item is ValueType || item is string)
                        log.WriteLine(indent + Format(item));
                    else
                    {
                        log.WriteLine(indent + "...");
                        if (level < depth) Write(item, depth, log, level + 1);
                    }
                }
                return;
            }
            foreach (var member in element.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                object value;
                // Indexers need arguments and are skipped, as are methods, events and other
                // members.
                if (member is FieldInfo f) value = f.GetValue(element);
                else if (member is PropertyInfo p && p.GetIndexParameters().Length == 0) value = p.GetValue(element, null);
                else continue;

                if (value == null || value is ValueType || value is string)
                    log.WriteLine($"{indent}{member.Name}={Format(value)}");
                else
                {
                    log.WriteLine($"{indent}{member.Name}={(value is IEnumerable ? "..." : "{ }")}");
                    if (level < depth) Write(value, depth, log, level + 1);
                }
            }
        }

        static string Format(object o)
        {
            if (o == null) return "null";
            if (o is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss");
            // Quoting keeps an empty string ("") apart from null.
            if (o is string) return "\"" + o + "\"";
            return o.ToString();
        }
    }
}
