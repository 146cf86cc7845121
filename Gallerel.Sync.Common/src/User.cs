/*
 * Serialized identity of an item's creator: a numeric id and an email.
 */
using System.Runtime.Serialization;

namespace Gallerel.Sync.Common
{
    [DataContract]
    public class User
    {
        [DataMember]
        public int UserId;

        [DataMember]
        public string Email;
    }
}
