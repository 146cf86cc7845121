/*
 * Extension method that tests whether a path names an existing file by opening it for reading,
 * with sharing allowed, and closing it at once.
 */
using System.IO;

namespace Gallerel.Sync.Common.Utilities
{
    public static class FileExistChecker
    {
        public static bool IsExist(this string filePath)
        {
            FileStream fileStream = null;
            try
            {
                fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch
            {
                // Any other failure, such as access denied or a lock held by another process,
                // means something is there, so it counts as existing.
                return true;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
            }
        }
    }
}
