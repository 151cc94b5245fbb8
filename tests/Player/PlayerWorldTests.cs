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
        public void XRTeleportMovesThePlayerRigAfterTheTeleportDelay()
        {
            var player = new GameObject("VRPlayer") { tag = "Player" };
            player.AddComponent<BNG.PlayerTeleport>().TeleportDelay = 0.2f;
            var point = new GameObject("TeleportPoint");
            point.transform.SetPositionAndRotation(new Vector3(5f, 0f, 5f), Quaternion.Euler(0f, 180f, 0f));
            var teleport = point.AddComponent<XRTeleport>();
            EngineLoop.Step();

            teleport.Teleport();
            EngineLoop.Run(5);
            Assert.Equal(Vector3.zero, player.transform.position);

            EngineLoop.Run(10);
            Assert.Equal(new Vector3(5f, 0f, 5f), player.transform.position);
            Assert.Equal(180f, player.transform.eulerAngles.y, 1);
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
