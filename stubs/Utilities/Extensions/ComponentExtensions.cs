// Stand-in for com.utilities.extensions ComponentExtensions: SetActive on a component's game object.
using UnityEngine;

namespace Utilities.Extensions
{
    public static class ComponentExtensions
    {
        public static void SetActive(this Component component, bool active) => component.gameObject.SetActive(active);
    }
}
