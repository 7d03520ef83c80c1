using System;
using System.Collections;
using System.Linq;

namespace AdvancedInsightsWMIProv.Helper
{
    internal static class ManagementKeys
    {
        /// <summary>
        /// Serves each class's [ManagementBind]: the enumerated instance whose key matches the value,
        /// compared without case as WMI compares keys; null when none does or the enumerator gave
        /// null.
        /// </summary>
        public static T Find<T>(IEnumerable instances, Func<T, string> key, string value)
        {
            return instances == null ? default : instances.Cast<T>().FirstOrDefault(instance => string.Equals(key(instance), value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
