/*
 * Helpers over System.Management that check that a WMI class exists, fetch one object by a
 * property value, and read one property from every matching object. Each works in a namespace that
 * defaults to root\CIMV2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Gallerel.SystemManagement.Wmi
{
    public static class WmiUtilities
    {
        /// <summary>
        /// Builds a path such as root\CIMV2:Win32_Volume. Get throws when the class can't be bound,
        /// and any exception is handed back in exception with the result false.
        /// </summary>
        public static bool IsManagementObjectExist(string className, out Exception exception, string scope = @"root\CIMV2")
        {
            exception = null;
            try
            {
                using (var managementClass = new ManagementClass(scope + ":" + className))
                {
                    managementClass.Get();
                }
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// The first object of the class whose property has the value, or null.
        /// </summary>
        public static ManagementObject GetObjectByPropertyValue(string className, string propertyName, string value, string scope = @"root\CIMV2")
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: C:\a'b becomes 'C:\\a\'b'.
            var query = $"SELECT * FROM {className} WHERE {propertyName} = '{value.Replace(@"\", @"\\").Replace("'", @"\'")}'";
            using (var searcher = new ManagementObjectSearcher(scope, query))
            {
                return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            }
        }

        public static IEnumerable<T> GetPropertyValueListForObjects<T>(string className, string propertyName, string scope, string query = null)
        {
            using (var searcher = new ManagementObjectSearcher(scope, query ?? $"SELECT {propertyName} FROM {className}"))
            {
                // ToList runs the query before the searcher is disposed. A custom query must still
                // return propertyName in each result, because each value is read by that name and
                // cast to T.
                return searcher.Get().Cast<ManagementBaseObject>().Select(o => (T)o[propertyName]).ToList();
            }
        }
    }
}
