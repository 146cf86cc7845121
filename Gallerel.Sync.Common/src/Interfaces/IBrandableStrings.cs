/*
 * Branding texts: the company name, the product name and the edit product's name.
 */
namespace Gallerel.Sync.Common.Interfaces
{
    public interface IBrandableStrings
    {
        string CompanyName { get; }

        string ProductName { get; }

        string BridafenEditProductName { get; }
    }
}
