/*
 * A plain string-to-string dictionary type with no members of its own.
 */
using System.Collections.Generic;

namespace Gallerel.DesktopEdit.DataModels
{
    public class Application : Dictionary<string, string>
    {
    }
}
