// Stand-in for Unity (UnityEngine): Animator, controller, clips and parameters as data; no pose is evaluated.

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Bool = 4, Trigger = 9 }

    public enum AnimatorCullingMode { AlwaysAnimate }

    public sealed class Avatar : Object { }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;

        public int nameHash => Animator.StringToHash(name);
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;

        /// <summary>
        /// Leaves the object untouched, where Unity poses it at the given time.
        /// </summary>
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
        private float[] layerWeights = new float[0];

        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public float speed { get; set; } = 1f;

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
            if (!controller)
            {
                layerWeights = new float[0];
                return;
            }
            layerWeights = new float[controller.layerCount];
            if (layerWeights.Length > 0) layerWeights[0] = 1f;
        }

        /// <summary>
        /// Evaluates nothing, unlike Unity's Animator.Update, which advances states and poses by
        /// deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }

        public float GetLayerWeight(int layerIndex) => layerWeights[layerIndex];

        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (layerIndex <= 0 || layerIndex >= layerWeights.Length) return;
            layerWeights = (float[])layerWeights.Clone();
            layerWeights[layerIndex] = Mathf.Clamp01(weight);
        }

        /// <summary>
        /// Both discard their arguments, so values and triggers never reach a state machine as in
        /// Unity.
        /// </summary>
        public void SetBool(int id, bool value) { }
        public void SetTrigger(int id) { }
    }
}
