/*
 * Adds every value of an enum as a key mapped to TValue's default; TryAdd leaves existing keys and
 * duplicate enum values untouched.
 */
using System;
using System.Collections.Generic;

namespace Assets.Race_Hub_Scripts.Utils
{
    public static class DictionaryUtil
    {
        public static void PopulateMissingEnumEntriesWithDefault<TEnum, TValue>(Dictionary<TEnum, TValue> dictionary) where TEnum : struct, Enum
        {
            foreach (var value in Enum.GetValues<TEnum>())
            {
                dictionary.TryAdd(value, default);
            }
        }
    }
}
