/*
 * Moves the tagged player to this object's position and rotation. If the player has a teleport
 * component, a coroutine fades, waits, then teleports to this transform. Otherwise the pose is
 * written to a child player controller's transform, or passed to the player controller interface
 * when there is no such child. Components are looked up once in Start, so a call to Teleport
 * before Start does nothing.
 */
using Echo.Shared;
using Echo.Shared.Player;
using System.Collections;
using UnityEngine;

public class XRTeleport : MonoBehaviour
{
    private BNG.PlayerTeleport _teleport;
    private IPlayerController _player;

    private Coroutine _teleportCoroutine;

    void Start()
    {
        _teleport = TaggedGameObjects.Player.GetComponent<BNG.PlayerTeleport>(true);
        _player = TaggedGameObjects.Player.GetComponent<IPlayerController>(true);
    }

    public void Teleport()
    {
        if (_teleport != null)
        {
            _teleportCoroutine = StartCoroutine(TeleportRoutine());
        }
        else
        {
            if (_player != null)
            {
                BNG.BNGPlayerController controller = ((MonoBehaviour)_player).GetComponentInChildren<BNG.BNGPlayerController>();
                if (controller != null)
                {
                    controller.transform.position = transform.position;
                    controller.transform.rotation = transform.rotation;
                }
                else
                {
                    _player.SetPositionAndRotation(transform.position, transform.rotation);
                }
            }
        }
    }

    private IEnumerator TeleportRoutine()
    {
        _teleport.BeforeTeleportFade();

        // Check if there is a delay before teleporting.
        float delay = _teleport.TeleportDelay;
        // A delay of zero or less still waits until the end of the current frame before
        // teleporting.
        YieldInstruction waitForTime = delay > 0 ? new WaitForSeconds(delay) : new WaitForEndOfFrame();
        yield return waitForTime;

        _teleport.TeleportPlayerToTransform(this.transform);
    }
}
