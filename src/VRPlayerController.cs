/*
 * Drives a local VR rig and mirrors it onto a networked player proxy. Photon events are watched
 * for an instantiation event that reveals a proxy owned by this client. Once that proxy is stored,
 * every late update copies the head and hand poses onto it and pushes observable data. The rig
 * returns to its start pose on start, on leaving a room, when the guide leaves, and when the lobby
 * reloads. Finger collision providers set or clear the object reported as touched by a hand.
 */
using Echo;
using Echo.Networking;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.Player;
using Echo.Shared.VR;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

public class VRPlayerController : MonoBehaviour, IVRPlayerController
{
    [Header("Body parts")]
    [SerializeField]
    private Transform _mainCamera;

    [SerializeField]
    private Transform _leftHand;

    [SerializeField]
    private Transform _rightHand;

    [Header("Synchronization")]
    [SerializeField]
    private ObservableDataProvider _observableDataProvider;

    [Header("Collision")]
    [SerializeField]
    private CollisionStateProvider _leftFingerCollision;

    [SerializeField]
    private CollisionStateProvider _rightFingerCollision;

    [Header("Interaction")]
    [SerializeField]
    private VRUIPointer _uiPointer;

    public IPlayerProxy Proxy
    {
        get
        {
            ExploreSessionType sessionType = EchoExplore.SessionType;
            // The networked proxy is returned only in TEAM sessions, and only if TEAM's underlying
            // value is above 1. In every other case the standalone proxy is returned.
            if ((uint)sessionType > 1u && sessionType == ExploreSessionType.TEAM)
            {
                return _proxy;
            }

            return _standaloneProxy;
        }
    }

    public Camera PlayerCamera
    {
        get => _mainCamera.GetComponent<Camera>();
    }

    public Camera InteractionCamera { get; set; }

    [Header("Standalone")]
    [SerializeField]
    private StandalonePlayerProxy _standaloneProxy;
    PlayerProxyBehaviour _proxy;
    Vector3 _startPosition;
    Quaternion _startRotation;

    /// <summary>
    /// Added to the spawn height in Awake, so resets place the rig 1.1 units above where it was
    /// placed in the scene.
    /// </summary>
    public const float REQUIRED_VERTICAL_OFFSET = 1.1f;

    private CharacterController _characterController;

    private Optional<GameObject> _collidingHandObject;

    private void Awake()
    {
        // The start pose is captured before any reset moves the object.
        _startPosition = transform.position;
        _startPosition.y += REQUIRED_VERTICAL_OFFSET;
        _startRotation = transform.rotation;
        _characterController = GetComponent<CharacterController>();
    }

    private void Start()
    {
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        EchoExplore.multiplayer.LeftRoom += ResetPlayerPosition;
        EchoExplore.multiplayer.GuideLeftRoom += ResetPlayerPosition;
        EchoExplore.multiplayer.LobbySceneLoadEvent += OnLobbySceneLoadEvent;

        _leftFingerCollision.CollisionStateChanged.AddListener(OnLeftFingerCollisionStateChanged);
        _rightFingerCollision.CollisionStateChanged.AddListener(OnRightFingerCollisionStateChanged);
        ResetPlayerPosition();
    }

    private void LateUpdate()
    {
        UpdateVRSynchronisation();
    }

    public void ResetFromScenarioReload() { }

    /// <summary>
    /// GetComponentsInChildren is called without includeInactive, so colliders on inactive children
    /// are not found and keep their state.
    /// </summary>
    public void EnableCollision(bool value)
    {
        foreach (Collider componentsInChild in GetComponentsInChildren<Collider>())
        {
            componentsInChild.enabled = value;
        }
    }

    public void OverrideMenuAction(UnityEngine.InputSystem.InputAction action) { }

    public void OverrideInputControlOptions(PlayerInputControlOptions options) { }

    public void ResetMenuAction() { }

    public void ResetInputControlOptions() { }

    private void OnEvent(EventData data)
    {
        // Only code 13 is handled; its custom data is read as an int array whose first entry is a
        // view id.
        if (data.Code == 13)
        {
            OnMultiplayerInstantiationEvent(data);
        }
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        // An enabled CharacterController can override direct transform writes, so it is switched
        // off for the move and back on afterwards. A controller that was already disabled stays
        // disabled.
        if (_characterController.enabled)
        {
            _characterController.enabled = false;
            _characterController.transform.position = position;
            _characterController.transform.rotation = rotation;
            _characterController.enabled = true;
        }
        else
        {
            _characterController.transform.position = position;
            _characterController.transform.rotation = rotation;
        }
    }

    private void OnMultiplayerInstantiationEvent(EventData data)
    {
        // The cast throws if the custom data is not an int array, and an empty array throws at
        // index 0.
        int[] array = (int[])data.CustomData;
        PhotonView photonView = PhotonView.Find(array[0]);
        if (photonView == null)
        {
            return;
        }

        // Only a proxy owned by this client is adopted, so proxies of other players never replace
        // _proxy.
        if (photonView.TryGetComponent<PlayerProxyBehaviour>(out var component) && component.View.IsMine)
        {
            OnProxyInstantiated(component);
        }
    }

    private void OnProxyInstantiated(PlayerProxyBehaviour proxy)
    {
        _proxy = proxy;
        EchoExplore.screen.Fade.FadeScreen(true);
    }

    public void ResetPlayerPosition()
    {
        SetPositionAndRotation(_startPosition, _startRotation);
    }

    /// <summary>
    /// Runs from LateUpdate, so the camera and hand transforms have been moved in Update before
    /// they are copied. Nothing is copied until a proxy has been adopted.
    /// </summary>
    private void UpdateVRSynchronisation()
    {
        if (_proxy == null)
        {
            return;
        }

        Vector3 position = _mainCamera.position;
        // The proxy root and its head both take the camera position.
        _proxy.transform.position = position;
        _proxy.Head.position = position;
        _proxy.Head.rotation = _mainCamera.rotation;
        _proxy.LeftHand.position = _leftHand.position;
        _proxy.LeftHand.rotation = _leftHand.rotation;
        _proxy.RightHand.position = _rightHand.position;
        _proxy.RightHand.rotation = _rightHand.rotation;

        if (_observableDataProvider != null)
        {
            _proxy.SynchronizeObservableData(_observableDataProvider);
        }
    }

    private void OnLobbySceneLoadEvent(LobbySceneLoadType loadType)
    {
        if (loadType == LobbySceneLoadType.RELOADED)
        {
            ResetPlayerPosition();
        }
    }

    public GameObject GetCollidingHandObject()
    {
        // Returns null when no hand object is stored.
        if (!_collidingHandObject.HasValue)
        {
            return null;
        }

        return _collidingHandObject.Value;
    }

    public VRUIPointer GetUIPointer()
    {
        return _uiPointer;
    }

    private void OnRightFingerCollisionStateChanged(CollisionState newState)
    {
        // Both hands share one field: whichever hand collides last sets it, and a None from either
        // hand clears it, even while the other hand still collides.
        switch (newState)
        {
            case CollisionState.None:
                if (_collidingHandObject.HasValue)
                {
                    _collidingHandObject = Optional<GameObject>.None();
                }

                break;
            case CollisionState.Colliding:
                _collidingHandObject = _observableDataProvider.GetRightHandObject();
                break;
        }
    }

    private void OnLeftFingerCollisionStateChanged(CollisionState newState)
    {
        switch (newState)
        {
            case CollisionState.None:
                if (_collidingHandObject.HasValue)
                {
                    _collidingHandObject = Optional<GameObject>.None();
                }

                break;
            case CollisionState.Colliding:
                _collidingHandObject = _observableDataProvider.GetLeftHandObject();
                break;
        }
    }
}
