// Stand-in for Unity (UnityEngine): Animator, controller, clips and parameters as data; no pose is evaluated.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public sealed class Avatar : Object { }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash => Animator.StringToHash(name);
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 60f;

        public void SampleAnimation(GameObject go, float time) { }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        // host: what the controller asset declares.
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public int layerCount { get; set; } = 1;
    }

    public sealed class Animator : Behaviour
    {
        private RuntimeAnimatorController controller;
        private Dictionary<int, object> values = new();
        private float[] layerWeights = new float[0];

        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool keepAnimatorStateOnDisable { get; set; }
        public float speed { get; set; } = 1f;
        public int stateHash { get; private set; }
        public float stateTime { get; private set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                Rebind();
            }
        }

        public AnimatorControllerParameter[] parameters =>
            controller ? (AnimatorControllerParameter[])controller.parameters.Clone() : new AnimatorControllerParameter[0];
        public int layerCount => layerWeights.Length;

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }

        public void Rebind()
        {
            values = new Dictionary<int, object>();
            stateTime = 0f;
            if (!controller)
            {
                layerWeights = new float[0];
                return;
            }
            foreach (AnimatorControllerParameter p in controller.parameters)
                values[p.nameHash] = p.type switch
                {
                    AnimatorControllerParameterType.Float => p.defaultFloat,
                    AnimatorControllerParameterType.Int => p.defaultInt,
                    _ => p.defaultBool,
                };
            layerWeights = new float[controller.layerCount];
            if (layerWeights.Length > 0) layerWeights[0] = 1f;
        }

        public void Update(float deltaTime)
        {
            stateTime += deltaTime * speed;
            if (!controller) return;
            foreach (AnimatorControllerParameter p in controller.parameters)
                if (p.type == AnimatorControllerParameterType.Trigger) values[p.nameHash] = false;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f)
        {
            stateHash = StringToHash(stateName);
            stateTime = normalizedTime;
        }

        public float GetLayerWeight(int layerIndex) => layerWeights[layerIndex];

        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (layerIndex <= 0 || layerIndex >= layerWeights.Length) return;
            layerWeights = (float[])layerWeights.Clone();
            layerWeights[layerIndex] = Mathf.Clamp01(weight);
        }

        public void SetFloat(int id, float value) => Set(id, value);
        public void SetFloat(string name, float value) => Set(StringToHash(name), value);
        public void SetInteger(int id, int value) => Set(id, value);
        public void SetInteger(string name, int value) => Set(StringToHash(name), value);
        public void SetBool(int id, bool value) => Set(id, value);
        public void SetBool(string name, bool value) => Set(StringToHash(name), value);
        public void SetTrigger(int id) => Set(id, true);
        public void SetTrigger(string name) => Set(StringToHash(name), true);
        public void ResetTrigger(int id) => Set(id, false);
        public void ResetTrigger(string name) => Set(StringToHash(name), false);

        public float GetFloat(int id) => values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public int GetInteger(int id) => values.TryGetValue(id, out object v) && v is int i ? i : 0;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public bool GetBool(int id) => values.TryGetValue(id, out object v) && v is bool b && b;
        public bool GetBool(string name) => GetBool(StringToHash(name));

        private void Set(int id, object value)
        {
            if (!values.TryGetValue(id, out object current) || current.GetType() != value.GetType()) return;
            values = new Dictionary<int, object>(values) { [id] = value };
        }
    }
}
