using System;

namespace Gallerel.Sync.V3Api.PayloadObjects.Version
{
  /// <summary>
  /// CurrentVersionData
  /// </summary>
  [Serializable]
  public class CurrentVersionData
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
  /// Payload
  /// </summary>
  [Serializable]
  public class Payload
  {
    /// <summary>
    /// location
    /// </summary>
    public string location;
    /// <summary>
    /// autoUpdate
    /// </summary>
    public bool autoUpdate = true;
  }
}
