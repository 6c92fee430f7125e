// Stands in for the MyBox Unity asset (ReadOnly attribute, collection helpers).
using System;
using System.Collections.Generic;

namespace MyBox
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ReadOnlyAttribute : Attribute
    {
    }

    public static class MyCollections
    {
        public static bool IsNullOrEmpty<T>(this T[] collection)
        {
            return collection == null || collection.Length == 0;
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection)
        {
            if (collection == null)
            {
                return true;
            }
            using (IEnumerator<T> enumerator = collection.GetEnumerator())
            {
                return !enumerator.MoveNext();
            }
        }
    }
}
