// Stand-in for the licence check of the product, which can't be had (no licence server or key
// exists here). It reports no valid licence, so every path gated on it stays closed.
namespace Syncit
{
    internal class UtilityMethods
    {
        public bool IsCheckLicense()
        {
            return false;
        }
    }
}
