using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.Extensions
{
    internal static class NameValueCollectionExtensions
    {
        /// <summary>
        ///     Converts the collection into a strongly typed object using the JSON property names
        /// </summary>
        /// <typeparam name="T"> The type of JSON TYPE input </typeparam>
        /// <param name="valueCollection"> The key value collection </param>
        internal static T ConvertToStronglyType<T>(this NameValueCollection valueCollection) where T : new()
        {
            var entity = new T();

            if (valueCollection != null)
            {
                var entityType = typeof(T);
                foreach (var info in entityType.GetProperties())
                {
                    var jsonPropertyAttribute = info.GetCustomAttributes(true).OfType<JsonPropertyAttribute>();
                    var jsonProperty = jsonPropertyAttribute.Select(t => t.PropertyName).FirstOrDefault();
                    if (!string.IsNullOrEmpty(jsonProperty))
                    {
                        var value = valueCollection[jsonProperty];
                        if (value != null)
                        {
                            // Values are assigned as strings, so a non-string property throws. A
                            // repeated key arrives comma-joined.
                            info.SetValue(entity, value, null);
                        }
                    }
                }
            }

            return entity;
        }
    }
}
