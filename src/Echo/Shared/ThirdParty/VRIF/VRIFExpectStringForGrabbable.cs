/*
 * Each time the base class compares a new value, the linked grabbable is made grabbable only if
 * that value was the expected one.
 */
using Echo.Scenario.OutputProviders;
using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFExpectStringForGrabbable : ExpectedStringOutputProvider
    {
        [SerializeField] private VRIFExtendedGrabbable _grabbable;

        protected override void OnNewValueCompared(bool wasExpected)
        {
            _grabbable.canBeGrabbed = wasExpected;
        }
    }
}
