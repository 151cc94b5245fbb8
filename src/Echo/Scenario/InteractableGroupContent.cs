/*
 * Holds the name and optional image file of an interactable group. It is valid when the name is
 * set and, if usesGroupImage is true, the file name is set too.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct InteractableGroupContent
    {
        public string name;
        public bool usesGroupImage;
        public string imageFileName;

        public bool IsValid() =>
            !string.IsNullOrEmpty(name) &&
            (!usesGroupImage || !string.IsNullOrEmpty(imageFileName));
    }
}
