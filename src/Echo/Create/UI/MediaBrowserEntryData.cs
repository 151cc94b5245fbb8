/*
 * Holds a title, a type string and a texture for one media browser entry.
 */
using System;
using UnityEngine;

namespace Echo.Create.UI
{
    [Serializable]
    public class MediaBrowserEntryData
    {
        public string title;
        public string type;
        public Texture2D texture;
    }
}
