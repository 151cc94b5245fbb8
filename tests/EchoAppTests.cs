using UnityEngine;
using Xunit;

namespace Echo.Tests
{
    public class EchoAppTests : EngineTestBase
    {
        private class App : EchoApp
        {
        }

        private class RootSystem : EchoSystem
        {
        }

        private class ChildSystem : EchoSystem
        {
            public bool cleared;

            public override void ClearRuntimeCache() => cleared = true;
        }

        [Fact]
        public void GetSharedSystemFindsSystemsOnTheAppObjectAndItsChildren()
        {
            var root = new GameObject("App");
            root.SetActive(false);
            root.AddComponent<App>();
            RootSystem rootSystem = root.AddComponent<RootSystem>();
            var child = new GameObject("Systems");
            child.transform.SetParent(root.transform);
            ChildSystem childSystem = child.AddComponent<ChildSystem>();
            root.SetActive(true);

            Assert.Same(rootSystem, EchoApp.GetSharedSystem<RootSystem>());
            Assert.Same(childSystem, EchoApp.GetSharedSystem<ChildSystem>());

            EchoApp.ClearRuntimeCache();
            Assert.True(childSystem.cleared);
        }
    }
}
