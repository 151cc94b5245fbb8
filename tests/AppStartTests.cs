using System.Collections.Generic;
using Echo.Example;
using Echo.Platform.Systems;
using Echo.Platorm.System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Echo.Tests
{
    /// <summary>
    /// Each app boots from its root as the start builds it: its systems registered, and its first steps taken.
    /// </summary>
    public class AppStartTests : BackendTestBase
    {
        [Fact]
        public void ExploreRegistersItsSystemsStartsInVRAndLoadsTheDefaultLobby()
        {
            var states = new List<ExploreState>();
            EchoExplore.ExploreStateChanged += states.Add;
            GameObject root = Start(AppRoots.BuildExplore());
            EchoExplore.ExploreStateChanged -= states.Add;

            Assert.Same(root.GetComponent<ExploreContentSystem>(), EchoExplore.content);
            Assert.Same(root.GetComponentInChildren<AISystem>(), EchoExplore.ai);
            Assert.NotNull(EchoExplore.aiChat);
            Assert.NotNull(EchoExplore.voice);
            Assert.NotNull(EchoExplore.images);
            Assert.NotNull(EchoExplore.videos);
            Assert.NotNull(EchoExplore.addressables);
            Assert.NotNull(EchoExplore.scenarioPlaying);
            Assert.Same(EchoExplore.multiplayer, EchoApp.GetSharedSystem<Networking.ExploreMultiplayerSystem>());
            Assert.True(EchoExplore.IsExploreApplication);
            Assert.Equal(ExploreMode.VR, EchoExplore.CurrentExploreMode);
            Assert.True(root.transform.Find("VR").gameObject.activeSelf);
            Assert.False(root.transform.Find("Desktop").gameObject.activeSelf);
            Assert.Equal(new[] { ExploreState.STARTING, ExploreState.LOADING_LOBBY, ExploreState.LOADED_LOBBY }, states);
            Assert.Equal(EchoApp.DEFAULT_LOBBY_SCENE_NAME, SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void GuideRegistersItsSystems()
        {
            GameObject root = Start(AppRoots.BuildGuide());

            Assert.Same(root.GetComponent<GuideContentSystem>(), EchoGuide.content);
            Assert.Same(root.GetComponentInChildren<SpectatorSystem>(), EchoGuide.spectating);
            Assert.NotNull(EchoGuide.multiplayer);
            Assert.NotNull(EchoGuide.scenarioNetwork);
            Assert.NotNull(EchoGuide.voice);
            Assert.NotNull(EchoGuide.ai);
            Assert.NotNull(EchoGuide.logging);
            Assert.NotNull(EchoGuide.images);
            Assert.True(EchoGuide.IsGuideApplication);
            Assert.Equal(EchoAppType.GUIDE, EchoApp.GetAppType());
        }

        [Fact]
        public void MyEchoRegistersItsSystems()
        {
            GameObject root = Start(AppRoots.BuildMyEcho());

            Assert.Same(root.GetComponentInChildren<MyEchoContentSystem>(), MyEcho.content);
            Assert.IsType<CreateAISystem>(MyEcho.ai);
            Assert.NotNull(MyEcho.authentication);
            Assert.NotNull(MyEcho.licensing);
            Assert.NotNull(MyEcho.images);
            Assert.NotNull(MyEcho.localization);
            Assert.True(MyEcho.IsMyEchoApplication);
            Assert.Equal(EchoAppType.MYECHO, EchoApp.GetAppType());
        }

        [Fact]
        public void CreateRegistersItsSystems()
        {
            GameObject root = Start(AppRoots.BuildCreate());

            Assert.Same(root.GetComponentInChildren<CreateContentSystem>(), EchoCreate.content);
            Assert.IsType<CreateAISystem>(EchoCreate.ai);
            Assert.NotNull(EchoCreate.authentication);
            Assert.NotNull(EchoCreate.licensing);
            Assert.NotNull(EchoCreate.scenarios);
            Assert.NotNull(EchoCreate.videos);
            Assert.Equal(EchoAppType.CREATE, EchoApp.GetAppType());
        }
    }
}
