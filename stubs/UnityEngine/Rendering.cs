// Stand-in for the engine's rendering and animation parts (UnityEngine.Animator, Light, Renderer,
// Material, Shader, UnityEngine.Rendering): plain holders of what is set on them.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public string lastTrigger = "";

        public void SetTrigger(string name) => lastTrigger = name;

        public void SetFloat(string name, float value) => floats[name] = value;

        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
    }

    public class Light : Behaviour
    {
        public float range = 10f;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public readonly Shader shader;
        public Color color;

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>
        /// This stub ignores the name and always sets color. Unity sets the named property.
        /// </summary>
        public void SetColor(string name, Color value) => color = value;
    }
}
