// Stand-in for Unity (UnityEngine): Shader, found by name, with stable property ids.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new();
        private static readonly Dictionary<string, int> ids = new();
        internal readonly HashSet<int> properties = new();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // An unknown name registers a new shader here, where Unity's Shader.Find returns null
            // for a shader it can't find.
            if (!shaders.TryGetValue(name, out Shader shader) || !shader) shader = Register(name);
            return shader;
        }

        // host: declares a shader and the properties its materials have.
        public static Shader Register(string name, params string[] propertyNames)
        {
            if (!shaders.TryGetValue(name, out Shader shader) || !shader)
                shaders[name] = shader = new Shader { name = name };
            foreach (string property in propertyNames) shader.properties.Add(PropertyToID(property));
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }
}
