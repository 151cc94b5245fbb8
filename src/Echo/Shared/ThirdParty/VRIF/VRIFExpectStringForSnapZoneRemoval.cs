/*
 * Each time the base class compares a new value, the item in the linked snap zone becomes
 * removable only if that value was the expected one.
 */
using Echo.Scenario.OutputProviders;
using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFExpectStringForSnapZoneRemoval : ExpectedStringOutputProvider
    {
        [SerializeField] private BNG.SnapZone _snapZone;

        protected override void OnNewValueCompared(bool wasExpected)
        {
            _snapZone.CanRemoveItem = wasExpected;
        }
    }
}
