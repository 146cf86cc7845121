/*
 * Supplies branding names through IBrandableStrings: company and product names come from the
 * application's default settings, while the edit product name is always empty.
 */
using Gallerel.Sync.Common.Interfaces;
using telbeTix.Properties;

namespace telbeTix
{
    /// <summary>
    /// Brands all the name using in this program
    /// </summary>
    class Brandable : IBrandableStrings
    {
        public string CompanyName
        {
            get
            {
                // Read from settings on each access rather than stored in a field.
                return Settings.Default.CompanyName;
            }
        }

        public string ProductName
        {
            get
            {
                return Settings.Default.ProductName;
            }
        }

        public string BridafenEditProductName
        {
            get
            {
                // Callers get an empty string here, never null.
                return string.Empty;
            }
        }

    }
}
