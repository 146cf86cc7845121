/*
 * Returns the per-user folder under the application data folder, named after the CompanyName and
 * ProductName settings, and creates the folder when it does not exist yet.
 */
using System.IO;

using Gallerel.Utilities;

using Properties = kitedrive.Properties;

namespace kitedrive
{
    public static class Helper
    {
        public static string GetUserDataPath()
        {
            string userDataPath;

            userDataPath = Path.Combine(IoUtils.GetApplicationDataFolder(),
                Properties.Settings.Default.CompanyName, Properties.Settings.Default.ProductName);

            if (!Directory.Exists(userDataPath))
            {
                Directory.CreateDirectory(userDataPath);
            }

            return userDataPath;
        }
    }
}
