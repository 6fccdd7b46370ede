// Stand-in for Unity (UnityEngine): Material and MaterialPropertyBlock as property data.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Material : Object
    {
        internal readonly Dictionary<int, object> values = new();
        private Shader shaderValue;

        public Material(Shader shader) => shaderValue = shader;

        public Material(Material source)
        {
            name = source.name;
            shaderValue = source.shaderValue;
            enableInstancing = source.enableInstancing;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => shaderValue; set => shaderValue = value; }
        public bool enableInstancing { get; set; }

        /// <summary>
        /// Unlike Unity, which answers from the shader's properties alone, this stub also returns
        /// true for any id set with SetFloat or SetColor or copied from another material.
        /// </summary>
        public bool HasProperty(int nameID) =>
            values.ContainsKey(nameID) || shaderValue && shaderValue.properties.Contains(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void CopyPropertiesFromMaterial(Material source)
        {
            values.Clear();
            foreach (KeyValuePair<int, object> pair in source.values) values[pair.Key] = pair.Value;
        }

        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public float GetFloat(int nameID) => PropertyValues.Float(values, nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => PropertyValues.Color(values, nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new();

        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();

        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            values.Clear();
            if (source == null) return;
            foreach (KeyValuePair<int, object> pair in source.values) values[pair.Key] = pair.Value;
        }
    }

    internal static class PropertyValues
    {
        internal static float Float(Dictionary<int, object> values, int id) =>
            values.TryGetValue(id, out object v) && v is float f ? f : 0f;

        internal static Color Color(Dictionary<int, object> values, int id)
        {
            if (!values.TryGetValue(id, out object v)) return default;
            if (v is Color c) return c;
            return v is Vector4 vector ? new Color(vector.x, vector.y, vector.z, vector.w) : default;
        }
    }
}
