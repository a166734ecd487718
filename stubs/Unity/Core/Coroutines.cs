// Stand-in for Unity's coroutines and yield instructions, stepped by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed partial class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, EndOfFrame, Fixed, Routine }

        static readonly List<Coroutine> running = new List<Coroutine>();
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        Wait wait;
        double until;
        int frame;
        Coroutine inner;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            running.Add(c);
            c.Advance();
            return c;
        }

        internal static void StopWhere(Predicate<Coroutine> match)
        {
            foreach (var c in running)
                if (match(c))
                    c.done = true;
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
            wait = Wait.Frame;
            frame = Time.frameCount;
            if (y is WaitForSeconds w)
            {
                wait = Wait.Seconds;
                until = Time.timeExact + w.seconds;
            }
            else if (y is WaitForEndOfFrame)
                wait = Wait.EndOfFrame;
            else if (y is WaitForFixedUpdate)
                wait = Wait.Fixed;
            else if (y is Coroutine c)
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

        // Resumes the coroutines whose wait ends in this phase of the frame.
        internal static void Step(Wait phase)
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
                bool ready;
                switch (c.wait)
                {
                    case Wait.Seconds:
                        ready = phase == Wait.Frame && Time.timeExact >= c.until - 1e-5;
                        break;
                    case Wait.Routine:
                        ready = phase == Wait.Frame && (c.inner == null || c.inner.done);
                        break;
                    default:
                        ready = phase == c.wait && (c.wait != Wait.Frame || Time.frameCount > c.frame);
                        break;
                }
                if (ready)
                    c.Advance();
            }
            running.RemoveAll(c => c.done);
        }
    }
}
