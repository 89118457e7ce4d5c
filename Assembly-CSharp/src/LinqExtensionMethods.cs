/*
 * Extension helpers for lazy sequences: a single-item sequence, prepending one element, and
 * flattening a tree depth-first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class LinqExtensionMethods
{
    public static IEnumerable<T> Return<T>(T element)
    {
        yield return element;
    }
    public static IEnumerable<T> StartWith<T>(this IEnumerable<T> list, T element)
    {
        return Return(element).Concat(list);
    }
    public static IEnumerable<TEntity> Flatten<TEntity>(this TEntity element, Func<TEntity, IEnumerable<TEntity>> childSelector)
    {
        // Pre-order: the node comes first, then each child's subtree; a null child list yields the
        // node alone. childSelector runs twice per node.
        return childSelector(element) == null ? new List<TEntity> { element } : childSelector(element).SelectMany(child => child.Flatten(childSelector)).StartWith(element);
    }
}
