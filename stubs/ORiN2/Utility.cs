// Stand-in for the host engine's provider utility library (namespace ORiN2.CAO.Provider.Utility),
// which can't be had here; written from the provider's callers in src/ alone.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ORiN2.CAO.Provider.Utility
{
    /// <summary>
    /// Reads an option string: comma-separated Key=Value pairs. A value runs to the next comma and
    /// may hold '=' and ';'; keys match in any case; a missing key reads as an empty string.
    /// </summary>
    public class OptionStringParser
    {
        private readonly Dictionary<string, string> m_Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public OptionStringParser(string bstrOption)
        {
            foreach (string strPair in (bstrOption ?? "").Split(','))
            {
                int nIndex = strPair.IndexOf('=');
                if (nIndex > 0)
                {
                    m_Options[strPair.Substring(0, nIndex).Trim()] = strPair.Substring(nIndex + 1).Trim();
                }
            }
        }

        public string this[string key]
        {
            get
            {
                string strValue;
                return m_Options.TryGetValue(key, out strValue) ? strValue : "";
            }
        }
    }

    public static class ManagedCaoProvUtility
    {
        /// <summary>Wraps a decimal as the COM currency type; any other value passes unchanged.</summary>
        public static object ConvertDecimalToCy(object value)
        {
#pragma warning disable CS0618
            return value is decimal ? new CurrencyWrapper((decimal)value) : value;
#pragma warning restore CS0618
        }
    }
}
