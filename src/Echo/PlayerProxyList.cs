/*
 * Keeps a cached list of player proxies found by the "Player" tag and applies visibility changes
 * to them: transparency by network actor and rendering or sync for remote players. Every public
 * operation refreshes the list first.
 */
using System.Collections.Generic;
using Echo.Networking;
using UnityEngine;

namespace Echo
{
    public class PlayerProxyList
    {
        private readonly List<PlayerProxyBehaviour> _players = new List<PlayerProxyBehaviour>();

        public void Reset()
        {
            _players.Clear();
        }

        public void SetTransparencyForAllExceptPlayer(int actorNumber)
        {
            RefreshPlayersIfNeeded();

            foreach (PlayerProxyBehaviour playerBehaviour in _players)
            {
                // The player with the given actor number is made opaque if it was transparent, and
                // every other proxy is made transparent.
                if (playerBehaviour.View.OwnerActorNr == actorNumber)
                {
                    if (playerBehaviour.Transparent)
                    {
                        playerBehaviour.SetTransparent(false);
                    }
                }
                else
                {
                    playerBehaviour.SetTransparent(true);
                }
            }
        }

        public void ClearPlayerTransparency()
        {
            RefreshPlayersIfNeeded();

            foreach (PlayerProxyBehaviour playerBehaviour in _players)
            {
                if (playerBehaviour.Transparent)
                {
                    playerBehaviour.SetTransparent(false);
                }
            }
        }

        public void EnableAllButLocalPlayer(bool value)
        {
            RefreshPlayersIfNeeded();

            foreach (PlayerProxyBehaviour playerBehaviour in _players)
            {
                // Only proxies owned by other clients are toggled, so the local player keeps
                // rendering and syncing.
                if (!playerBehaviour.View.IsMine)
                {
                    playerBehaviour.EnableRendering(value);
                    playerBehaviour.EnableSynchronization(value);
                }
            }
        }

        private void RemovePlayersThatLeft()
        {
            for (int i = _players.Count - 1; i >= 0; i--)
            {
                // Unity's null check is also true for destroyed objects, so proxies of players who
                // left are dropped. Iterating backwards keeps the indices valid while removing.
                if (_players[i] == null)
                {
                    _players.RemoveAt(i);
                }
            }
        }

        private void RefreshPlayersIfNeeded()
        {
            RemovePlayersThatLeft();

            // While the room says a scenario has started and the list is not empty, the cached
            // list is kept. Otherwise the scene is scanned again and every tagged proxy is
            // appended.
            if (PUNSession.GetRoomProperty<bool>("ScenarioIsStarted") && _players.Count != 0)
            {
                return;
            }

            GameObject[] gameObjectsWithPlayerTag = GameObject.FindGameObjectsWithTag(EchoExplore.PLAYER_TAG);

            foreach (GameObject gameObjectWithPlayerTag in gameObjectsWithPlayerTag)
            {
                PlayerProxyBehaviour playerBehaviour = gameObjectWithPlayerTag.GetComponent<PlayerProxyBehaviour>();

                if (playerBehaviour != null)
                {
                    _players.Add(playerBehaviour);
                }
            }
        }
    }
}
