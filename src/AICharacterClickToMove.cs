using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

/// <summary>
/// Click to move for character.
/// </summary>
[RequireComponent(typeof(NavMeshAgent))]
public class AICharacterClickToMove : MonoBehaviour
{
    [SerializeField]
    private bool useClickToMove = false; // This is used to enable/disable the click-to-move functionality

    /// <summary>
    /// Cached NavMeshAgent component.
    /// </summary>
    private NavMeshAgent _agent;

    /// <summary>
    /// Start is called on the frame when a script is enabled just before
    /// any of the Update methods are called the first time.
    /// </summary>
    private void Start()
    {
        _agent = GetComponent<NavMeshAgent>();
    }

    /// <summary>
    /// Update is called every frame, if the MonoBehaviour is enabled.
    /// </summary>
    private void Update()
    {
        // SetDestination fails on an agent that is not placed on a NavMesh, so the click check is
        // skipped until it is.
        if (!_agent.isOnNavMesh)
        {
            return;
        }

        ClickToMove();
    }

    /// <summary>
    /// Manages click-to-move for the character. When clicking a location,
    /// the character will move towards the clicked location.
    /// </summary>
    private void ClickToMove()
    {
        // Acting on release gives one move per click, and the focus check ignores clicks made
        // while another window is active.
        if (Application.isFocused && Mouse.current.leftButton.wasReleasedThisFrame && useClickToMove)
        {
            Ray ray = Camera.main.ScreenPointToRay(Mouse.current.position.ReadValue());
            if (Physics.Raycast(ray, out RaycastHit hit) && _agent != null)
            {
                _agent.SetDestination(hit.point);
            }
        }
    }
}
