using System;

namespace Gallerel.Sync.V3Api.Parameters
{
    /// <summary>
    /// Marks the object which should be used for setting the final parentId.
    /// This is a hack meant to avoid having to change the Session class too much,
    /// while allowing securityToken and clientid to be preset before the call starts.
    /// </summary>
    public class Parent : Attribute
    {
    }
    /// <summary>
    /// Marks the object which should be used for setting the final name.
    /// This is a hack meant to avoid having to change the Session class too much,
    /// while allowing securityToken and clientid to be preset before the call starts.
    /// </summary>
    public class Name : Attribute
    {
    }

    /// <summary>
    /// Marks the object converted to a Base64-encoded string.
    /// Note: This does not apply to the ident parameter, for that
    /// and fingerprint, etc., the attribute Ignore should be used
    /// </summary>
    public class Base64 : Attribute
    {
    }

    /// <summary>
    /// Marks the object which should be excluded from JSON serialization
    /// </summary>
    public class Ignore : Attribute
    {
    }

    /// <summary>
    /// Marks the object as mandatory in a call in contract, this information
    /// is used instead on relying on checking for null to determine if a param
    /// is important or not.
    /// </summary>
    public class Mandatory : Attribute
    {
    }

    /// <summary>
    /// Marks the object as optional in a call in contract
    /// </summary>
    public class Optional : Attribute
    {
    }

    /// <summary>
    /// Marks the object as an Internal Gallerel API only value
    /// This attributes casing will be updated from the Dotted Notation to PascalCase
    /// </summary>
    public class Internal : Attribute
    {
    }

    /// <summary>
    /// Marks the object as having a default value - this is inspected for optional parameters only, to prevent
    /// a possibile exploit for people writing custom clients to hand-craft requests to our server with missing optional parameters
    /// </summary>
    public class DefaultValue : Attribute
    {
        /// <summary>
        /// Stored as object so any constant type, such as an enum member, can be given.
        /// </summary>
        public object Value { get; protected set; }

        public DefaultValue(object value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// Marks the object with the separator to use for its value
    /// </summary>
    public class Seperator : Attribute
    {
        /// <summary>
        /// The class name keeps its spelling; usages refer to it as Seperator.
        /// </summary>
        public string Separator { get; protected set; }

        public Seperator(string separator)
        {
            Separator = separator;
        }
    }
}

namespace Gallerel.Sync.V3Api.Parameters
{
    /// <summary>
    /// Marks an optional parameter left out of the call when its value equals its DefaultValue.
    /// </summary>
    public class EmptyValue : Attribute
    {
    }

    /// <summary>
    /// Marks a parameter that is not written into the form body.
    /// </summary>
    public class AllowListValue : Attribute
    {
    }

    /// <summary>
    /// Marks a string parameter sent Base64-encoded.
    /// </summary>
    public class Base64Encode : Attribute
    {
    }
}
