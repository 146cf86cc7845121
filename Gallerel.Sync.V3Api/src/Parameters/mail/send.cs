/*
 * Serializable mail send parameters with no members.
 */
using Gallerel.Sync.V3Api.Model;
using Gallerel.ServerAccessUtilities;

namespace Gallerel.Sync.V3Api.Parameters.mail
{
    [System.Serializable]
    public class send
    {
    }
  }
