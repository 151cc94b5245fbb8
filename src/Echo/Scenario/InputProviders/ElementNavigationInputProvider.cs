/*
 * Abstract provider of a GameObject state that exposes public delegate fields for reset and the
 * four navigation directions, each carrying a GameObject.
 */
using System;
using UnityEngine;

namespace Echo.Scenario.InputProviders
{

    public abstract class ElementNavigationInputProvider : OverridableInputProvider<GameObject>
    {
        public Action<GameObject> Resetting;
        public Action<GameObject> NavigatingUp;
        public Action<GameObject> NavigatingDown;
        public Action<GameObject> NavigatingLeft;
        public Action<GameObject> NavigatingRight;
    }

}
