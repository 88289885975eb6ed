/*
 * Searches arbitrary objects by reflection. FindFirstUrl walks an object graph breadth-first from
 * a root and checks strings and readable public properties for an http or https URL, within depth,
 * node and cycle limits. TryGetStringLikeProperty reads one named property as text. Both swallow
 * reflection errors and report failure as null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.RennoZa
{
    internal static class ReflectionTextSearch
    {
        private static readonly Regex UrlRegex = new Regex(
            @"https?://\S+",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Ищет первый URL в рекурсивно обходимом графе объектов (без ошибок на недоступных свойствах).
        /// </summary>
        public static string FindFirstUrl(object root, int maxDepth = 4, int maxNodes = 200)
        {
            if (root == null) return null;

            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var q = new Queue<(object obj, int depth)>();
            q.Enqueue((root, 0));

            // Because nodes is incremented after the test, up to maxNodes + 1 items are examined
            // before the search stops; skipped nulls and too-deep items are not counted.
            int nodes = 0;
            while (q.Count > 0)
            {
                var (cur, depth) = q.Dequeue();
                if (cur == null) continue;
                if (depth > maxDepth) continue;
                if (nodes++ > maxNodes) break;

                // строка
                if (cur is string s)
                {
                    var m = UrlRegex.Match(s);
                    // The match ends at whitespace, and a trailing '.', ',' or ';' is stripped, so
                    // a URL that ends a sentence loses its final punctuation.
                    if (m.Success) return m.Value.TrimEnd('.', ',', ';');
                    continue;
                }

                // Reference types are tracked by identity, ignoring Equals overrides, so an object
                // reached twice is expanded once; boxed value types are not tracked.
                var type = cur.GetType();

                // защита от циклов
                if (!type.IsValueType && !seen.Add(cur)) continue;

                // коллекции
                if (cur is IEnumerable en && !(cur is IDictionary))
                {
                    // Dictionaries are not enumerated here, but their public properties are still
                    // read below like those of any other object.
                    foreach (var it in en)
                        q.Enqueue((it, depth + 1));
                }

                // свойства
                foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Indexers need arguments and are skipped, and a getter that throws only skips
                    // that property.
                    if (p.GetIndexParameters().Length != 0) continue;
                    if (!p.CanRead) continue;

                    object val = null;
                    try { val = p.GetValue(cur); }
                    catch { continue; }
                    if (val == null) continue;

                    // strings и другие вложенные объекты
                    if (val is string vs)
                    {
                        var m = UrlRegex.Match(vs);
                        if (m.Success) return m.Value.TrimEnd('.', ',', ';');
                    }
                    else
                    {
                        // The check uses the declared property type, so value-typed properties are
                        // never expanded and a child beyond maxDepth is never queued. Strings on
                        // properties are matched at once without counting as nodes.
                        if (!p.PropertyType.IsValueType && depth + 1 <= maxDepth)
                            q.Enqueue((val, depth + 1));
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike FindFirstUrl, this also sees non-public properties. A missing or unreadable
        /// property, an ambiguous name or a throwing getter all give null; any other value is
        /// returned through ToString.
        /// </summary>
        public static string TryGetStringLikeProperty(object obj, string propName)
        {
            try
            {
                if (obj == null) return null;
                var p = obj.GetType().GetProperty(propName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (p == null || !p.CanRead) return null;
                var v = p.GetValue(obj);
                return v?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
