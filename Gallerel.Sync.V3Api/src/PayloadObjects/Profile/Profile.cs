/*
 * Models a user profile and permission payload read from JSON, and adds helper logic on top of it.
 * MailSettings reads attachment restriction codes from its inherited ACL list and picks the first
 * active one in a fixed priority order. Its link expiry properties turn stored day counts into
 * absolute local times. Permission's write-only action and role setters take raw Json.NET tokens
 * and rebuild the lookup dictionaries that callers read.
 */
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.V3Api.PayloadObjects.Profile;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gallerel.Sync.V3Api.PayloadObjects.Profile
{
  /// <summary>
  /// MailSettings
  /// </summary>
  [Serializable]
  public class MailSettings : MailJsonData, IMailSettings
  {
    /// <summary>
    /// IsActiveAttachmentRestriction
    /// </summary>
    public bool IsActiveAttachmentRestriction(AttachmentRestriction attachmentRestriction)
    {
      // With no ACL entries, every restriction counts as inactive. GetDefaultRestriction then
      // falls through to its VerifyRecipient fallback.
      if (ACL == null || ACL.Count == 0)
      {
        return false;
      }

      // Each enum member maps to one lowercase code string, and matching is an exact Contains
      // check on ACL.
      switch (attachmentRestriction)
      {
        case AttachmentRestriction.VerifyRecipient:
          return ACL.Contains("verify_recipient");
        case AttachmentRestriction.InternalAndRecipient:
          return ACL.Contains("internal_and_recipient");
        case AttachmentRestriction.Auth:
          return ACL.Contains("auth");
        case AttachmentRestriction.NoAuth:
          return ACL.Contains("no_auth");
        default:
          // A new AttachmentRestriction member without a case here throws for every caller,
          // GetDefaultRestriction included.
          throw new Exception("Unknown AttachmentRestriction. Please add");
      }
    }
    /// <summary>
    /// GetDefaultRestriction
    /// </summary>
    public AttachmentRestriction GetDefaultRestriction()
    {
      // The checks run in priority order VerifyRecipient, InternalAndRecipient, Auth, NoAuth, and
      // the first code present wins. For example, an ACL holding "auth" and "no_auth" yields Auth.
      if (IsActiveAttachmentRestriction(AttachmentRestriction.VerifyRecipient))
      {
        return AttachmentRestriction.VerifyRecipient;
      }
      else if (IsActiveAttachmentRestriction(AttachmentRestriction.InternalAndRecipient))
      {
        return AttachmentRestriction.InternalAndRecipient;
      }
      else if (IsActiveAttachmentRestriction(AttachmentRestriction.Auth))
      {
        return AttachmentRestriction.Auth;
      }
      else if (IsActiveAttachmentRestriction(AttachmentRestriction.NoAuth))
      {
        return AttachmentRestriction.NoAuth;
      }
      // Reached when ACL is empty or holds none of the four codes.
      return AttachmentRestriction.VerifyRecipient;
    }

    /// <summary>
    /// DefaultLinkExpiry
    /// </summary>
    public DateTime DefaultLinkExpiry
    {
      // The value is recomputed from the current local time on every read. For example, a
      // defaultLinkExpiry of 7 gives now plus 7 days.
      get { return DateTime.Now + TimeSpan.FromDays(defaultLinkExpiry); }
    }
    /// <summary>
    /// MaxLinkExpiry
    /// </summary>
    public DateTime MaxLinkExpiry
    {
      get { return DateTime.Now + TimeSpan.FromDays(maxLinkExpiry); }
    }
    /// <summary>
    /// IsAclEnabled
    /// </summary>
    public bool IsAclEnabled
    {
      // Delegates to SendOptionEnabled, where any nonzero ACL value means enabled.
      get { return sendOptionEnabled.IsAclEnabled; }
    }
    /// <summary>
    /// IsExpiryLinkEnabled
    /// </summary>
    public bool IsExpiryLinkEnabled
    {
      get { return sendOptionEnabled.IsExpiryLinkEnabled; }
    }
  }

  /// <summary>
  /// ProfileData
  /// </summary>
  [Serializable]
  public class ProfileData
  {
    /// <summary>
    /// error
    /// </summary>
    public int error { get; set; }
    /// <summary>
    /// payload
    /// </summary>
    public Payload payload { get; set; }
  }
  /// <summary>
  /// payload
  /// </summary>
  [Serializable]
  public class Payload
  {
    /// <summary>
    /// user
    /// </summary>
    public User user { get; set; }
    /// <summary>
    /// consumerId
    /// </summary>
    public string consumerId { get; set; }
    /// <summary>
    /// version
    /// </summary>
    public string version { get; set; }
    /// <summary>
    /// preference
    /// </summary>
    public Preference preference { get; set; }
    /// <summary>
    /// app
    /// </summary>
    public App app { get; set; }
  }

  /// <summary>
  /// Preference
  /// </summary>
  [Serializable]
  public class Preference
  {
    /// <summary>
    /// timezone
    /// </summary>
    public string timezone { get; set; }
    /// <summary>
    /// dst
    /// </summary>
    public int dst { get; set; }
    /// <summary>
    /// profileRights
    /// </summary>
    public int profileRights { get; set; }
    /// <summary>
    /// ldapStatus
    /// </summary>
    public int ldapStatus { get; set; }
  }
  /// <summary>
  /// Permission
  /// </summary>
  [Serializable]
  public class Permission
  {
    /// <summary>
    /// action
    /// </summary>
    public object action
    {
      // The property is write-only, so deserialization feeds raw JSON in and callers read the
      // parsed Actions dictionary instead.
      set
      {
        try
        {
          var result = (Newtonsoft.Json.Linq.JObject)value;
          // Enumerating a JObject yields its JProperty children. The dictionary is keyed by
          // property name, and each value is the JProperty itself.
          var childrens = ((IEnumerable<object>)result).ToDictionary(KeySelector);

          // Clearing happens only after the object has been cast and enumerated, so a failure
          // before this point leaves the previous Actions intact.
          Actions.Clear();
          foreach (var child in childrens)
          {
            var prop = (Newtonsoft.Json.Linq.JProperty)child.Value;
            var optionValue = prop.Value;
            // The code walks two levels down to the first nested value. For {"send": {"x": 5}},
            // the first First gives the property "x": 5 and the second gives 5, which is stored as
            // Actions["send"] = 5.
            optionValue = optionValue.First;
            optionValue = optionValue.First;
            var lVal = (long)optionValue;
            Actions.Add(child.Key.ToString(), lVal);
          }
        }
        catch (Exception ex)
        {
          // Every parse failure, including a bad cast or a missing child, surfaces as an
          // ApplicationException with the cause inside.
          throw new ApplicationException("Cannot parse actions!", ex);
        }
      }
    }

    /// <summary>
    /// role
    /// </summary>
    public object role
    {
      set
      {
        try
        {
          // Roles must arrive as a JSON array; any other token type fails the cast and is wrapped
          // below.
          var result = (Newtonsoft.Json.Linq.JArray)value;

          // Both indexes are rebuilt together, but a failure partway through the loop leaves them
          // partially filled.
          RolesByName.Clear();
          RolesById.Clear();

          foreach (var jRole in result)
          {
            var role = Newtonsoft.Json.JsonConvert.DeserializeObject<ProfileRole>(jRole.ToString(), JsonHelper.Settings);
            // Dictionary.Add throws on a repeated name or roleId. That makes a duplicate role in
            // the payload a parse error rather than a silent overwrite.
            RolesByName.Add(role.name, role);
            RolesById.Add(role.roleId, role);
          }
        }
        catch (Exception ex)
        {
          throw new ApplicationException("Cannot parse roles!", ex);
        }
      }
    }

    /// <summary>
    /// RolesByName
    /// </summary>
    public Dictionary<string, ProfileRole> RolesByName = new Dictionary<string, ProfileRole>();
    /// <summary>
    /// RolesById
    /// </summary>
    public Dictionary<int, ProfileRole> RolesById = new Dictionary<int, ProfileRole>();
    /// <summary>
    /// Actions
    /// </summary>
    public Dictionary<string, long> Actions = new Dictionary<string, long>();

    /// <summary>
    /// Used as the ToDictionary key selector for action entries; anything that is not a JProperty
    /// is reported as an extraction error.
    /// </summary>
    private static String KeySelector(object o)
    {
      try
      {
        var prop = (Newtonsoft.Json.Linq.JProperty)o;
        return prop.Name;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Cannot extract the rights list from the app\\permission\\action!", ex);
      }
    }
  }
  /// <summary>
  /// ProfileRole
  /// </summary>
  [Serializable]
  public class ProfileRole
  {
    /// <summary>
    /// roleId
    /// </summary>
    public int roleId;
    /// <summary>
    /// name
    /// </summary>
    public string name;
    /// <summary>
    /// rank
    /// </summary>
    public long rank;
    /// <summary>
    /// settable
    /// </summary>
    public int settable;
  }

  /// <summary>
  /// SendOptionEnabledJsonData
  /// </summary>
  [Serializable]
  public class SendOptionEnabledJsonData
  {
    /// <summary>
    /// ACL
    /// </summary>
    public int ACL { get; set; }
    /// <summary>
    /// linkExpiry
    /// </summary>
    public int linkExpiry { get; set; }
  }

  /// <summary>
  /// SendOptionEnabled
  /// </summary>
  [Serializable]
  public class SendOptionEnabled : SendOptionEnabledJsonData
  {
    /// <summary>
    /// IsAclEnabled
    /// </summary>
    public bool IsAclEnabled { get { return ACL != 0; } }
    /// <summary>
    /// IsExpiryLinkEnabled
    /// </summary>
    public bool IsExpiryLinkEnabled { get { return linkExpiry != 0; } }
  }
}
