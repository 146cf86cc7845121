/*
 * Generic JSON envelope with a data list of T and a list of links.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class ModelContainer<T>
    {
        [JsonProperty(PropertyName = "data")]
        public List<T> Data { get; protected set; }

        [JsonProperty(PropertyName = "links")]
        public List<Link> Links { get; protected set; }

        /// <summary>
        /// False for a null container, a null Data list or an empty one; true when Data holds at
        /// least one item.
        /// </summary>
        public static bool HasData(ModelContainer<T> modelContainer)
        {
            return modelContainer != null && modelContainer.Data != null && modelContainer.Data.Count > 0;
        }
    }
}
