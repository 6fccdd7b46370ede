// Stand-in for Unity (UnityEngine): MonoBehaviour, coroutines and yield instructions.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, onEnabled, started;
        internal int order;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            Engine.coroutines.Add(co);
            co.Advance();
            return co;
        }
        public void StopAllCoroutines()
        {
            foreach (var co in Engine.coroutines) if (co.owner == this) co.done = true;
        }
    }

    public class YieldInstruction { }
    /// <summary>
    /// Derives from YieldInstruction and is timed by Coroutine.Advance, while Unity's
    /// WaitForSecondsRealtime is a CustomYieldInstruction that is polled through keepWaiting.
    /// </summary>
    public class WaitForSecondsRealtime : YieldInstruction { internal float seconds; public WaitForSecondsRealtime(float time) => seconds = time; }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        internal bool done;
        int resumeFrame;
        float resumeRealtime;
        Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Ready => Time.frameCount >= resumeFrame
            && Time.realtimeSinceStartup >= resumeRealtime && (waitFor is null || waitFor.done);

        internal void Advance()
        {
            resumeRealtime = 0; waitFor = null;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (System.Exception e) { Debug.LogException(e); done = true; return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case Coroutine c: waitFor = c; break;
                    case WaitForSecondsRealtime w: resumeRealtime = Time.realtimeSinceStartup + w.seconds; break;
                }
                resumeFrame = Time.frameCount + 1;
                return;
            }
        }
    }
}
