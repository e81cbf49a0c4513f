using System.Collections.Generic;
using System.Linq;

namespace WelroVo.DicomWeb
{
    internal static class QueryParser
    {
        /// <summary>
        /// The first value given for key read as an integer, or defaultValue when the key is absent
        /// or its value is not a number.
        /// </summary>
        internal static int ParseInt(this List<KeyValuePair<string, string>> query, string key, int defaultValue)
        {
            return int.TryParse(query.FirstOrDefault(q => q.Key == key).Value, out int value) ? value : defaultValue;
        }
    }
}
