using System;

namespace Gallerel.Sync.V3Api.PayloadObjects
{
  /// <summary>
  /// ResponseWithError
  /// </summary>
  public class ResponseWithError
  {
    /// <summary>
    /// ErrorCode
    /// </summary>
    public int error { get; set; }
    /// <summary>
    /// ErrorPayload
    /// </summary>
    public ErrorPayload payload { get; set; }
  }

  /// <summary>
  /// User
  /// </summary>
  [Serializable]
  public class User
  {
    /// <summary>
    /// userId
    /// </summary>
    public int userId;
    /// <summary>
    /// name
    /// </summary>
    public string name;
  }

  /// <summary>
  /// Role
  /// </summary>
  [Serializable]
  public class Role
  {
    /// <summary>
    /// roldId
    /// </summary>
    public int roleId { get; set; }
    /// <summary>
    /// Rights
    /// </summary>
    public long rights { get; set; }

    /// <summary>
    /// Name
    /// </summary>
    public string name { get; set; }

    /// <summary>
    /// nullRoleMaker
    /// </summary>
    public static Role MakeNewIfNull(ref Role role)
    {
      // The argument is replaced in place with a new Role when it is null, and the same instance
      // is also returned.
      return role = role ?? new Role();
    }

    public override string ToString()
    {
      // The format puts the values in the order name, roleId, rights, and null fields print as
      // empty text.
      return string.Format("name - '{0}' roleId - '{1}' rights- '{2}'", name, roleId, rights);
    }
  }
}
