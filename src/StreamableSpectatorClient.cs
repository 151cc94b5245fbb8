/*
 * Holds a spectator camera that renders into a texture and reports when one remote player starts
 * or stops speaking. Every voice added to the voice system is checked, and only the remote voice
 * whose player id equals ActorNumber is kept. That voice's speaking events are then relayed
 * through OnSpeakingStateChanged. SetActorNumber must be called before the matching voice is
 * added, because the comparison happens only when the voice arrives.
 */
using Echo.Shared.Player;
using Echo.VoiceChat;
using UnityEngine;
using UnityEngine.Events;
using System;

/// <summary>
/// Spectator that is used when viewing from another source like a browser.
/// </summary>
public class SpectatorClient : MonoBehaviour
{
    public int ViewIndex { get; private set; }
    public int ActorNumber { get; private set; }
    public Voice Voice { get; private set; }

    [SerializeField]
    private Camera _camera;
    public Camera SpectatorCamera { get { return _camera; } }

    public event Action<bool> OnSpeakingStateChanged;

    private void Awake()
    {
        Echo.EchoGuide.voice.VoiceAdded += OnVoiceAdded;
    }

    private void OnDestroy()
    {
        if (Voice != null)
        {
            Voice.StartedSpeaking -= OnStartedSpeaking;
            Voice.StoppedSpeaking -= OnStoppedSpeaking;
        }

        Echo.EchoGuide.voice.VoiceAdded -= OnVoiceAdded;
    }

    public void SetActorNumber(int number)
    {
        ActorNumber = number;
    }

    public void SetViewIndex(int index)
    {
        ViewIndex = index;
    }

    public void SetPlayerProxy(PlayerProxyBehaviour playerProxy)
    {
        // To apply position an rotation changes this needs to be done before spectator is active.
        transform.SetParent(playerProxy.Head);
        // The head's local position is negated, and its local rotation is copied onto this object,
        // which is now a child of the head.
        transform.localPosition = playerProxy.Head.localPosition * -1;
        transform.localRotation = playerProxy.Head.localRotation;
    }

    public RenderTexture GetRenderTexture()
    {
        // Each call creates a new 1920x1080 HDR texture with a 24-bit depth buffer and makes it
        // the camera's target.
        RenderTexture renderTexture = new RenderTexture(1920, 1080, 24);
        renderTexture.format = RenderTextureFormat.DefaultHDR;
        _camera.targetTexture = renderTexture;

        return _camera.targetTexture;
    }

    private void OnVoiceAdded(Voice voice)
    {
        // Local voices and voices of other players are ignored.
        if (voice is not RemoteVoice || voice.playerId != ActorNumber)
        {
            return;
        }

        Voice = voice;
        // These subscriptions are removed in OnDestroy for whichever voice is stored at that time.
        Voice.StartedSpeaking += OnStartedSpeaking;
        Voice.StoppedSpeaking += OnStoppedSpeaking;
    }

    private void OnStartedSpeaking()
    {
        OnSpeakingStateChanged?.Invoke(true);
    }

    private void OnStoppedSpeaking()
    {
        OnSpeakingStateChanged?.Invoke(false);
    }
}
