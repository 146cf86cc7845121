using System;
using System.Collections.Generic;
using System.Linq;

namespace Gallerel.Sync.V3Api.InternalExtensions
{
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Form-encodes the pairs as key=value joined with "&amp;".
        /// </summary>
        internal static string ToQueryString(this Dictionary<string, string> values)
        {
            return string.Join("&", values.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? string.Empty)));
        }
    }
}
