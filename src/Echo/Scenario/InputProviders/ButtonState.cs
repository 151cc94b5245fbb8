/*
 * Button input phases; Released is zero, so it is the default.
 */
using UnityEngine;

namespace Echo.Scenario.InputProviders
{
    public enum ButtonState
    {
        Released,
        Pressed,
        Held,
        Neutral
    }
}
