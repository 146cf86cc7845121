/*
 * Exposes the company and product names used for branding by reading them from the application
 * settings on every access, with no caching here. ComponentsFactory builds its data file names
 * from ProductName.
 */
using Syncit.Interfaces;
using Gallerel.L10N.StringRepository;
using Gallerel.Sync.Common.Interfaces;

namespace Syncit
{
    public class Brandable : IBrandable, IBrandableStrings
    {
        public string CompanyName
        {
            get { return Properties.Settings.Default.CompanyName; }
        }

        public string ProductName
        {
            get { return Properties.Settings.Default.ProductName; }
        }

        public string BridafenEditProductName
        {
            get { return Properties.Settings.Default.BridafenEditProductName; }
        }

        public string FullProductName
        {
            get { return Properties.Settings.Default.FullProductName; }
        }
    }
}
