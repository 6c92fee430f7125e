// Stands in for Unity's Localization package (LocalizedString) with one in-memory string table.
using System;
using System.Collections.Generic;

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedString
    {
        /// <summary>
        /// Text comes only from this static table that callers fill, while Unity's package loads
        /// string tables through LocalizationSettings.
        /// </summary>
        public static readonly Dictionary<(string table, string entry), string> Strings = new Dictionary<(string table, string entry), string>();

        public string TableReference;
        public string TableEntryReference;

        public LocalizedString()
        {
        }

        public LocalizedString(string tableReference, string entryReference)
        {
            TableReference = tableReference;
            TableEntryReference = entryReference;
        }

        public string GetLocalizedString()
        {
            lock (Strings)
            {
                if (Strings.TryGetValue((TableReference, TableEntryReference), out string text))
                {
                    return text;
                }
            }
            return TableEntryReference ?? "";
        }
    }
}
