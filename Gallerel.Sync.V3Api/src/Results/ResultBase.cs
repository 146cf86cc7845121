/*
 * Base for serializable API results, carrying the app, client, user and consumer identifiers as
 * public fields.
 */
using System;
namespace Gallerel.Sync.V3Api.Results {
    [Serializable]
    public class ResultBase {
        public int app_id;
        public int client_id;
        public string user_id;
        public string consumer_id;
    }
}
