using UnityEngine;
using Xunit;

namespace Echo.Tests.Player
{
    public class PlayerWorldTests : EngineTestBase
    {
        [Fact]
        public void DisabledInteractionPhysicsLetsInteractablesAndHandsPassThePlayerAndTheWorld()
        {
            int interactable = LayerMask.NameToLayer("InteractableCollision");
            int hand = LayerMask.NameToLayer("HandCollision");
            int player = LayerMask.NameToLayer("Player");
            int world = LayerMask.NameToLayer("Default");

            EchoPhysics.Enable(false);
            Assert.True(Physics.GetIgnoreLayerCollision(interactable, player));
            Assert.True(Physics.GetIgnoreLayerCollision(hand, world));

            EchoPhysics.Enable(true);
            Assert.False(Physics.GetIgnoreLayerCollision(interactable, world));
            Assert.False(Physics.GetIgnoreLayerCollision(hand, player));
        }

        [Fact]
        public void NavMeshColliderGivesTheNavMeshAMeshColliderOnStart()
        {
            var floor = new GameObject("NavMeshFloor");
            floor.AddComponent<NavMeshCollider>();

            EngineLoop.Step();

            Assert.NotNull(floor.GetComponent<MeshCollider>().sharedMesh);
        }
    }
}
