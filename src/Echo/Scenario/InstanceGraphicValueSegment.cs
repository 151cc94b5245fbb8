using System;

namespace Echo.Scenario
{
  /// <summary>
  /// Represents a list of instance graphic values.
  /// It can be used for both Parameter UI and scripting.
  /// </summary>
  [Serializable]
  public class InstanceGraphicValueSegment
  {
    /// <summary>
    /// Arrays of these segments are passed to segmented float scaling.
    /// </summary>
    public InstanceGraphicValuePair[] values;
  }
}
