// Stand-in for UnityEngine.Material and Shader: a material keeps its property values by name and its enabled keywords; nothing is drawn.
using System;
using System.Collections.Immutable;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>Stand-in only (not called by the project): the shader of that name, to make a material with; the stand-in's build holds every shader.</summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader(name);
    }

    public class Material : Object
    {
        // Immutable, so that copies of the material never share later changes.
        private ImmutableDictionary<string, object> _properties = ImmutableDictionary<string, object>.Empty;
        private ImmutableHashSet<string> _keywords = ImmutableHashSet<string>.Empty;

        /// <summary>Stand-in only (the project's materials come from its assets): a new material with the shader.</summary>
        public Material(Shader shader)
        {
            if (shader == null)
            {
                throw new ArgumentNullException(nameof(shader));
            }
        }

        /// <summary>A copy of the material: its properties and keywords.</summary>
        public Material(Material source)
        {
            name = source.name;
            _properties = source._properties;
            _keywords = source._keywords;
        }

        public void SetColor(string name, Color value) => _properties = _properties.SetItem(name, value);

        /// <summary>The color, or clear black (0, 0, 0, 0) when the material has none of that name.</summary>
        public Color GetColor(string name) => Get<Color>(name);

        public void SetFloat(string name, float value) => _properties = _properties.SetItem(name, value);

        /// <summary>The value, or 0 when the material has none of that name.</summary>
        public float GetFloat(string name) => Get<float>(name);

        /// <summary>As Unity does, an integer set this way is kept as a float (GetFloat reads it).</summary>
        public void SetInt(string name, int value) => _properties = _properties.SetItem(name, (float)value);

        public void SetTexture(string name, Texture value) => _properties = _properties.SetItem(name, value);

        /// <summary>Stand-in only (not read by the project): the texture set under that name, or null.</summary>
        public Texture GetTexture(string name) => Get<Texture>(name);

        public void EnableKeyword(string keyword) => _keywords = _keywords.Add(keyword);

        public void DisableKeyword(string keyword) => _keywords = _keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        private T Get<T>(string name) => _properties.TryGetValue(name, out object value) && value is T typed ? typed : default;
    }
}
