using System.Collections.Generic;
using System.Reflection;
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using Echo.Shared.ThirdParty.VRIF;
using GARRIREX;
using UnityEngine;
using Xunit;

namespace Echo.Tests.Player
{
    public class VRIFInteractionTests : EngineTestBase
    {
        internal static void SetField(object target, string name, object value)
        {
            for (System.Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return;
                }
            }

            throw new System.MissingFieldException(target.GetType().Name, name);
        }

        [Fact]
        public void SnappingAnItemStartsAndPerformsTheInteractionAndDetachingEndsIt()
        {
            var zoneObject = new GameObject("SnapZone");
            SnapZone zone = zoneObject.AddComponent<SnapZone>();
            var provider = zoneObject.AddComponent<VRIFSnapZoneInteractionInputProvider>();
            var states = new List<XRInteractionState>();
            provider.InteractionStateChanged += states.Add;
            Grabbable item = new GameObject("Item").AddComponent<Grabbable>();

            Assert.Equal(XRInteractionState.Ended, provider.GetDefaultValueForOverride());
            zone.GrabGrabbable(item);
            zone.ReleaseAll();

            Assert.Equal(new[] { XRInteractionState.Started, XRInteractionState.Performed, XRInteractionState.Ended }, states);
            Assert.True(provider.IsDrivenByPhysicalInteraction);

            zone.StartingItem = item;
            Assert.Equal(XRInteractionState.Performed, provider.GetDefaultValueForOverride());
        }

        [Fact]
        public void LeverEndsAndButtonPressesReachTheParameterInput()
        {
            var leverObject = new GameObject("Lever");
            Lever lever = leverObject.AddComponent<Lever>();
            leverObject.SetActive(false);
            var handle = leverObject.AddComponent<VRIFLeverInputProvider>();
            SetField(handle, "_lever", lever);
            leverObject.SetActive(true);
            var events = new List<string>();
            handle.onMinEvent.AddListener(() => events.Add("min"));
            handle.onMaxEvent.AddListener(() => events.Add("max"));

            lever.SetLeverAngle(lever.MinimumXRotation);
            handle.OverrideState(HandleState.AtMax);

            Assert.Equal(new[] { "min", "max" }, events);

            var buttonObject = new GameObject("Button");
            GARRIREX.Button button = buttonObject.AddComponent<GARRIREX.Button>();
            buttonObject.SetActive(false);
            var input = buttonObject.AddComponent<VRIFButtonInputProvider>();
            SetField(input, "_button", button);
            buttonObject.SetActive(true);

            button.onButtonDown.Invoke();
            Assert.Equal(ButtonState.Held, input.CurrentState);
            button.onButtonUp.Invoke();
            Assert.Equal(ButtonState.Released, input.CurrentState);
        }
    }
}
