/*
 * Holds, for one action's load pass, whether the action came from a user or from the scenario, and
 * which actor owns it. The two factory methods differ only in the isUserAction flag.
 */
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{
  /// <summary>
  /// Convenience struct containing relevant elements for a single action's load pass.
  /// </summary>
  public struct ActionLoadContext
  {
    public bool isUserAction;
    /// <summary>
    /// Actor number 1 maps to GUIDE. Every other number, including 0 or negative ones, maps to
    /// EXPLORE.
    /// </summary>
    public EchoAppType Owner => ownerActorNumber == 1 ? EchoAppType.GUIDE : EchoAppType.EXPLORE;

    public int ownerActorNumber;

    public static ActionLoadContext UserAction(int ownerActorNumber)
    {
      return new ActionLoadContext {
        isUserAction = true,
        ownerActorNumber = ownerActorNumber
      };
    }

    public static ActionLoadContext ScenarioAction(int ownerActorNumber)
    {
      return new ActionLoadContext {
        isUserAction = false,
        ownerActorNumber = ownerActorNumber
      };
    }
  }

}
