using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Echo.Shared.Player;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace Echo
{
    /// <summary>
    /// Shows the guide what the explores see: once an explore's player proxy is in the session, a spectator client
    /// (a camera on the proxy's head) renders into a free view of the grid.
    /// </summary>
    public class SpectatorSystem : EchoSystem
    {
        [Header("Views")]
        [SerializeField]
        private SpectatorClient _spectatorClientPrefab;
        [SerializeField]
        private RawImage[] _views;
        [SerializeField]
        private float _fadeTime = 0.5f;

        [Header("Loading")]
        [SerializeField]
        private FadeableElement _loadingScreen;
        [SerializeField]
        private Image _loadingIndicator;

        private readonly Dictionary<int, SpectatorClient> _clients = new Dictionary<int, SpectatorClient>();

        private Coroutine _fadeRoutine;

        /// <summary>
        /// The actor number of the explore the guide follows, or -1 when the guide follows no one.
        /// </summary>
        public int FocusedClientNr { get; private set; } = -1;

        public event Action<int> FocusedClientChanged;

        private void Start()
        {
            EchoGuide.multiplayer.ClientLeftRoom += OnClientLeftRoom;
        }

        private void Update()
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            foreach (Player player in PhotonNetwork.CurrentRoom.Players.Values)
            {
                if (player.IsLocal || GetSpectatorClient(player.ActorNumber) != null)
                {
                    continue;
                }

                if (PlayerProxyRegistry.Find(player.ActorNumber) is PlayerProxyBehaviour proxy)
                {
                    AddSpectatorClient(player.ActorNumber, proxy);
                }
            }
        }

        /// <summary>
        /// Follows the explore shown in the view of the grid that the guide clicked; an empty view changes nothing.
        /// </summary>
        public void FocusView(int viewIndex)
        {
            SpectatorClient client = _clients.Values.FirstOrDefault(c => c != null && c.ViewIndex == viewIndex);
            if (client == null || client.ActorNumber == FocusedClientNr)
            {
                return;
            }

            FocusedClientNr = client.ActorNumber;
            FocusedClientChanged?.Invoke(FocusedClientNr);
        }

        public int GetActorOfFirstOccupiedView()
        {
            SpectatorClient first = _clients.Values.Where(client => client != null).OrderBy(client => client.ViewIndex).FirstOrDefault();
            return first != null ? first.ActorNumber : -1;
        }

        public SpectatorClient GetSpectatorClient(int actorNumber)
        {
            return _clients.TryGetValue(actorNumber, out SpectatorClient client) && client != null ? client : null;
        }

        /// <summary>
        /// Fades the views of the grid in or out; the operation is done when every view has reached its alpha.
        /// </summary>
        public RawImageFadeOperation FadeViewGrid(bool fadeIn)
        {
            if (_fadeRoutine != null)
            {
                StopCoroutine(_fadeRoutine);
            }

            _fadeRoutine = StartCoroutine(FadeViewGridRoutine(fadeIn ? 1f : 0f));
            return new RawImageFadeOperation(_views, fadeIn);
        }

        public FadeableElement EnableLoadingScreen()
        {
            _loadingScreen.Enable(false);
            return _loadingScreen;
        }

        public Image ResetLoadingIndicator()
        {
            _loadingIndicator.fillAmount = 0f;
            return _loadingIndicator;
        }

        private void AddSpectatorClient(int actorNumber, PlayerProxyBehaviour proxy)
        {
            int viewIndex = Enumerable.Range(0, _views.Length)
                .FirstOrDefault(index => _clients.Values.All(client => client == null || client.ViewIndex != index), -1);
            if (viewIndex == -1)
            {
                return;
            }

            SpectatorClient client = Instantiate(_spectatorClientPrefab);
            client.SetActorNumber(actorNumber);
            client.SetViewIndex(viewIndex);
            client.SetPlayerProxy(proxy);
            _views[viewIndex].texture = client.GetRenderTexture();
            _clients[actorNumber] = client;
        }

        private void OnClientLeftRoom(Player player)
        {
            if (_clients.TryGetValue(player.ActorNumber, out SpectatorClient client))
            {
                _clients.Remove(player.ActorNumber);
                if (client != null)
                {
                    _views[client.ViewIndex].texture = null;
                    Destroy(client.gameObject);
                }
            }

            if (FocusedClientNr == player.ActorNumber)
            {
                FocusedClientNr = -1;
                FocusedClientChanged?.Invoke(FocusedClientNr);
            }
        }

        private IEnumerator FadeViewGridRoutine(float targetAlpha)
        {
            while (_views.Any(view => view.color.a != targetAlpha))
            {
                foreach (RawImage view in _views)
                {
                    Color color = view.color;
                    color.a = Mathf.MoveTowards(color.a, targetAlpha, Time.deltaTime / _fadeTime);
                    view.color = color;
                }

                yield return null;
            }

            _fadeRoutine = null;
        }
    }
}
