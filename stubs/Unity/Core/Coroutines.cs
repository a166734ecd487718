// Stand-in for Unity's coroutines and yield instructions, stepped by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Routine }

        static readonly List<Coroutine> running = new List<Coroutine>();
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        Wait wait;
        int frame;
        Coroutine inner;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            running.Add(c);
            c.Advance();
            return c;
        }

        internal static void Clear()
        {
            running.Clear();
        }

        void Advance()
        {
            try
            {
                if (!routine.MoveNext())
                {
                    done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[Unity] Exception in " + owner.GetType().Name + " coroutine: " + e);
                done = true;
                return;
            }
            var y = routine.Current;
            // Every yielded value other than a Coroutine or an IEnumerator waits exactly one
            // frame. That includes null, WaitForSeconds, WaitForFixedUpdate and WaitForEndOfFrame.
            // Unity waits for the real time or point in the frame instead.
            wait = Wait.Frame;
            frame = Time.frameCount;
            if (y is Coroutine c)
            {
                wait = Wait.Routine;
                inner = c;
            }
            else if (y is IEnumerator e)
            {
                wait = Wait.Routine;
                inner = Start(owner, e);
            }
        }

        // Resumes the coroutines whose wait ends in this frame.
        internal static void Step()
        {
            foreach (var c in running.ToArray())
            {
                if (c.done)
                    continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy)
                {
                    c.done = true;
                    continue;
                }
                bool ready = c.wait == Wait.Routine ? c.inner == null || c.inner.done : Time.frameCount > c.frame;
                if (ready)
                    c.Advance();
            }
            running.RemoveAll(c => c.done);
        }
    }
}
