/*
 * Serializable pairing of a character type with its display name and sprite.
 */
using Echo.AI;
using System;
using UnityEngine;

namespace Echo.Create.UI
{
    [Serializable]
    public struct AICharacterIcon
    {
        public string displayName;
        public AICharacterType type;
        public Sprite icon;
    }
}
