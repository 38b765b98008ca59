using System;
using System.Collections.Generic;
using System.Linq;

namespace Devart.Data.Synchronization.Extensions
{
    /// <summary>
    /// Sequence helpers, called both as static methods and as extension methods; each hands on to
    /// System.Linq.Enumerable.
    /// </summary>
    public static class ExtHelper
    {
        public static int Count<T>(this IEnumerable<T> source)
        {
            return Enumerable.Count(source);
        }

        public static bool Contains<T>(this IEnumerable<T> source, T value, IEqualityComparer<T> comparer)
        {
            return Enumerable.Contains(source, value, comparer);
        }

        public static IEnumerable<T> Except<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            return Enumerable.Except(first, second);
        }

        public static IEnumerable<T> Except<T>(this IEnumerable<T> first, IEnumerable<T> second, IEqualityComparer<T> comparer)
        {
            return Enumerable.Except(first, second, comparer);
        }

        public static T FirstOrDefault<T>(this IEnumerable<T> source)
        {
            return Enumerable.FirstOrDefault(source);
        }

        public static T FirstOrDefault<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return Enumerable.FirstOrDefault(source, predicate);
        }

        public static IEnumerable<TResult> Select<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector)
        {
            return Enumerable.Select(source, selector);
        }

        public static IEnumerable<TResult> SelectMany<T, TResult>(this IEnumerable<T> source, Func<T, IEnumerable<TResult>> selector)
        {
            return Enumerable.SelectMany(source, selector);
        }

        public static List<T> ToList<T>(this IEnumerable<T> source)
        {
            return Enumerable.ToList(source);
        }

        public static IEnumerable<T> Union<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            return Enumerable.Union(first, second);
        }

        public static IEnumerable<T> Union<T>(this IEnumerable<T> first, IEnumerable<T> second, IEqualityComparer<T> comparer)
        {
            return Enumerable.Union(first, second, comparer);
        }

        public static IEnumerable<T> Where<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return Enumerable.Where(source, predicate);
        }
    }
}
