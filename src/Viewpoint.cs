/*
 * Bobs m_Arrow up and down on its local Y axis, ping-ponging forever with quadratic easing.
 */
using UnityEngine;

public class Viewpoint : MonoBehaviour
{
    public float m_BounceSpeed = 1;


    public GameObject m_Arrow;

    private void Start()
    {
        LeanTween.moveLocalY(m_Arrow, 0.125f, m_BounceSpeed).setLoopPingPong().setEaseInOutQuad();
    }
}
