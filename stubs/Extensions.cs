// Stands in for the Elmerio Identity Broker host (Elmerio.Framework): the extension methods that connectors call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Elmerio.Framework.Collections
{
    public static class Visitor
    {
        public static void Visit<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }
    }
}

namespace Elmerio.Framework
{
    public static class FrameworkExtensions
    {
        /// <summary>Yields the items lazily and runs the action once the last of them has been read.</summary>
        public static IEnumerable<T> ActionOnLast<T>(this IEnumerable<T> items, Action action)
        {
            foreach (T item in items)
            {
                yield return item;
            }

            action();
        }

        /// <summary>Runs the action on each pair of items, at once.</summary>
        public static void Zip<T1, T2>(this IEnumerable<T1> first, IEnumerable<T2> second, Action<T1, T2> action)
        {
            foreach ((T1 First, T2 Second) pair in Enumerable.Zip(first, second))
            {
                action(pair.First, pair.Second);
            }
        }

        public static IEnumerable<T> GetAllSelectedItems<T>(this T value) where T : struct, Enum =>
            Enum.GetValues<T>().Where(flag => Convert.ToInt64(flag) != 0 && value.HasFlag(flag));

        public static string AttributeValue(this XElement element, XName name) => (string)element.Attribute(name);

        public static Guid AttributeGuidValue(this XElement element, XName name) => Guid.Parse(element.AttributeValue(name));
    }
}
