using Newtonsoft.Json;

namespace Gallerel.ServerAccessUtilities
{
    public static class JsonHelper
    {
        /// <summary>
        /// Settings for reading the server's replies and the profile cache: a null value leaves the
        /// member at its default instead of failing on value types.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
