/*
 * A named link holding its rule and link text as strings.
 */
namespace Gallerel.Sync.V3Api.PayloadObjects.Profile
{
    [System.Serializable]
    public class Link
    {
        public string name
        {
            get;
            set;
        }

        public string rule
        {
            get;
            set;
        }

        public string link
        {
            get;
            set;
        }
    }
}
