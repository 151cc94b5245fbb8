/*
 * Represents a player's avatar on the network, exposing head, hands and body transforms. The body
 * is kept below the head at a fixed offset and turns only about the vertical axis. Rendering,
 * transparent materials and Photon view synchronization each have a toggle that ignores requests
 * matching the current state, and a visibility setting combines rendering and transparency into a
 * single choice. When Photon instantiates the object, it is moved into the app's scene and given a
 * default visibility based on ownership and play mode, and every instance registers itself with
 * PlayerProxyRegistry between Awake and OnDestroy.
 */
using Echo;
using Echo.Networking;
using Echo.Shared.Player;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

using Scenario = Echo.Scenario;

public class PlayerProxyBehaviour : MonoBehaviour, IPunInstantiateMagicCallback, IPlayerProxy
{
    public Transform Head => _head;
    public Transform LeftHand => _leftHand;
    public Transform RightHand => _rightHand;
    public Transform Body => _body;
    public Transform Transform => transform;

    public int ControllerActorNumber => View.ControllerActorNr;

    public PhotonView View { get; private set; }

    public bool Rendered { get; private set; } = true;

    public bool Synchronized { get; private set; } = true;

    public bool Transparent { get; private set; }

    [Header("Body")]
    [SerializeField]
    private Transform _head;
    [SerializeField]
    private Transform _leftHand;
    [SerializeField]
    private Transform _rightHand;
    [SerializeField]
    private Transform _body;
    [SerializeField]
    private float _headBodyOffset = 0.75f;

    [Header("Synchronisation")]
    [SerializeField]
    private PhotonView[] _views;
    [SerializeField]
    private ObservableDataSynchronizer _dataSynchronizer;

    [Header("Graphics")]
    [SerializeField]
    private Renderer _headRenderer;
    [SerializeField]
    private Renderer _bodyRenderer;
    [SerializeField]
    private Renderer[] _handRenderers;
    [SerializeField]
    private Material _transparentHeadMaterial;
    [SerializeField]
    private Material _transparentBodyMaterial;
    [SerializeField]
    private Material _transparentHandMaterial;

    private Material _headMaterial;
    private Material _bodyMaterial;
    private Material _handMaterial;

    private Renderer[] _renderers;

    private ViewSynchronization[] _viewSynchronisationMethods;

    private PlayerVisibility _runtimeVisibility;
    private PlayerVisibility _defaultVisibility;

    private void Awake()
    {
        View = GetComponent<PhotonView>();
        _renderers = GetComponentsInChildren<Renderer>();

        // Reading Renderer.material gives each renderer its own material instance; these are kept
        // so SetTransparent(false) can restore them.
        _headMaterial = _headRenderer.material;
        _bodyMaterial = _bodyRenderer.material;
        // The first hand renderer's material is used for every hand on restore, so at least one
        // hand renderer is required.
        _handMaterial = _handRenderers[0].material;

        // Each view's original synchronization mode is recorded so EnableSynchronization(true) can
        // restore it per view rather than to a single mode.
        _viewSynchronisationMethods = new ViewSynchronization[_views.Length];
        for (int i = 0; i < _views.Length; i++)
        {
            _viewSynchronisationMethods[i] = _views[i].Synchronization;
        }

        PlayerProxyRegistry.Register(this);
    }

    private void FixedUpdate()
    {
        Vector3 headPosition = _head.position;

        // Body hangs _headBodyOffset below the head: with the default of 0.75, a head at y = 1.7
        // puts the body at y = 0.95.
        _body.position = new(headPosition.x, headPosition.y - _headBodyOffset, headPosition.z);
        _body.rotation = _head.rotation;
    }

    private void LateUpdate()
    {
        // Only rotate the body on the y-axis
        _body.localEulerAngles = Vector3.Scale(_body.localEulerAngles, Vector3.up);
    }

    private void OnDestroy()
    {
        PlayerProxyRegistry.Unregister(this);
    }

    public void EnableRendering(bool value)
    {
        if (value == Rendered)
        {
            return;
        }

        foreach (Renderer r in _renderers)
        {
            // Null checks skip renderers destroyed since they were cached in Awake.
            if (r != null)
            {
                r.enabled = value;
            }
        }

        Rendered = value;
    }

    public void EnableSynchronization(bool value)
    {
        if (value == Synchronized)
        {
            return;
        }

        for (int i = 0; i < _views.Length; i++)
        {
            // Turning synchronization off sets every view to Off; turning it on restores the modes
            // recorded in Awake.
            _views[i].Synchronization = value ? _viewSynchronisationMethods[i] : ViewSynchronization.Off;
        }

        Synchronized = value;
    }

    public void SetTransparent(bool value)
    {
        if (value == Transparent)
        {
            return;
        }

        _headRenderer.material = value ? _transparentHeadMaterial : _headMaterial;
        _bodyRenderer.material = value ? _transparentBodyMaterial : _bodyMaterial;

        foreach (Renderer r in _handRenderers)
        {
            r.material = value ? _transparentHandMaterial : _handMaterial;
        }

        Transparent = value;
    }

    public void OverrideVisibility(PlayerVisibility visibility)
    {
        if (_runtimeVisibility == visibility)
        {
            return;
        }
        SetRuntimeVisibility(visibility);
    }

    public void ResetVisibility()
    {
        if (_runtimeVisibility == _defaultVisibility)
        {
            return;
        }
        SetRuntimeVisibility(_defaultVisibility);
    }

    private void SetRuntimeVisibility(PlayerVisibility visibility)
    {
        _runtimeVisibility = visibility;
        switch (_runtimeVisibility)
        {
            // NONE only hides the renderers and leaves the material choice as it was.
            case PlayerVisibility.NONE:
                EnableRendering(false);
                break;
            case PlayerVisibility.TRANSPARENT:
                SetTransparent(true);
                EnableRendering(true);
                break;
            case PlayerVisibility.RENDERED:
                SetTransparent(false);
                EnableRendering(true);
                break;
        }
    }

    public void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        // Async instantiation assigns the correct view at the time of OnPhotonInstantiate.
        PhotonView view = info.photonView;

        // Keep the proxy in the app's scene: the lobby it is made in unloads once the scenario's scenes are loaded.
        switch (EchoApp.GetAppType())
        {
            case EchoAppType.GUIDE:
                EchoGuide.MoveGameObjectToScene(gameObject);
                break;
            case EchoAppType.EXPLORE:
                EchoExplore.MoveGameObjectToScene(gameObject);
                break;
        }

        // Objects not tagged Player keep their current visibility.
        if (!view.gameObject.CompareTag("Player"))
        {
            return;
        }

        // The host's view should never be visible locally, even in individual play mode.
        if (view.IsMine)
        {
            _defaultVisibility = PlayerVisibility.NONE;
        }
        else
        {
            _defaultVisibility = PlayerVisibility.RENDERED;
            // The play-mode adjustment runs before the default visibility is applied in the next
            // step.
            SetVisibilityBasedOnPlayMode();
        }

        SetRuntimeVisibility(_defaultVisibility);
    }

    private void SetVisibilityBasedOnPlayMode()
    {
        // In the explore app, hiding the guide in individual play mode is left to the multiplayer
        // manager.
        if (EchoExplore.IsExploreApplication)
        {
            // Guide renderer should be disabled for clients in individual play mode
            EchoExplore.multiplayer.DisablePlayerEnabledStateIfIndividualPlayMode();
            return;
        }
        if (EchoGuide.IsGuideApplication && EchoGuide.scenarioPlaying.CurrentPlayMode
                == Scenario.ScenarioPlayMode.INDIVIDUAL)
        {
            int actor = EchoGuide.spectating.FocusedClientNr;
            // Guide has the default enabled state, but may be transparent if a client is focused.
            // Individual play mode syncs player's view transforms in teams. Guide should see that player.
            if (actor == -1)
            {
                // With no focused client (-1), the first actor with an occupied view is used
                // instead.
                actor = EchoGuide.spectating.GetActorOfFirstOccupiedView();
            }
            EchoGuide.players.SetTransparencyForAllExceptPlayer(actor);
        }
    }

    public void SynchronizeObservableData(ObservableDataProvider dataProvider)
    {
        // Nothing is sent without a synchronizer or when the provider returns null or an empty
        // list.
        if (_dataSynchronizer == null)
        {
            return;
        }
        List<object> data = dataProvider.GetObservableData();
        if (data == null || data.Count == 0)
        {
            return;
        }
        _dataSynchronizer.SynchronizeData(data);
    }
}
