using Echo.Shared;
using Echo.Shared.Player;
using UnityEngine;
using Xunit;
using static Echo.Tests.Player.VRIFInteractionTests;

namespace Echo.Tests.Player
{
    public class PlayerSpawnTests : EngineTestBase
    {
        [Fact]
        public void SpawnPointsRegisterWithIdsAndGivePoses()
        {
            var first = new GameObject("Spawn1").AddComponent<PlayerSpawnPoint>();
            var second = new GameObject("Spawn2");
            second.SetActive(false);
            second.transform.SetPositionAndRotation(new Vector3(3f, 0f, 4f), Quaternion.Euler(0f, 90f, 0f));
            Set(second.AddComponent<PlayerSpawnPoint>(), "_requiredPlayerNumber", 2);
            second.SetActive(true);

            Assert.Equal(2, EchoActorSpawnPoint.GetSpawnPoints<PlayerSpawnPoint>().Count);
            EchoActorSpawnPoint.GetPositionAndRotation(2, out Vector3 position, out Quaternion rotation);
            Assert.Equal(new Vector3(3f, 0f, 4f), position);
            Assert.Equal(90f, rotation.eulerAngles.y, 1);
            EchoActorSpawnPoint.GetPositionAndRotation(-1, out position, out rotation);
            Assert.Equal(Vector3.zero, position);

            Assert.True(first.AllowsPlayer(3));
            Assert.False(second.GetComponent<PlayerSpawnPoint>().AllowsPlayer(3));

            first.Allocate();
            EchoActorSpawnPoint.DeAllocate(first.Id);
            Assert.False(first.IsAllocated);

            Object.DestroyImmediate(first.gameObject);
            Assert.Single(EchoActorSpawnPoint.GetSpawnPoints<PlayerSpawnPoint>());
        }
    }
}
