// Stand-in for the Unity engine's coroutine scheduler and its yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal object Waiting;
        internal float WaitUntilTime;
        internal bool Done;
        internal Coroutine Child;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    internal static class Coroutines
    {
        internal enum Phase { Update, EndOfFrame }
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner, Routine = routine };
            running.Add(c);
            Step(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in running.ToArray()) if (c.Owner == (object)owner) Finish(c);
        }
        static void Finish(Coroutine c)
        {
            if (c.Done) return;
            c.Done = true;
            running.Remove(c);
            if (c.Child != null) Finish(c.Child);
        }

        // Runs the routine until its next yield and records what it waits for.
        static void Step(Coroutine c)
        {
            if (c.Done) return;
            bool more;
            try { more = c.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e, c.Owner); Finish(c); return; }
            if (c.Done) return;
            if (!more) { Finish(c); return; }
            var y = c.Routine.Current;
            c.Waiting = y;
            c.Child = null;
            switch (y)
            {
                case WaitForSeconds w: c.WaitUntilTime = Time.time + w.seconds; break;
                case IEnumerator e when !(y is CustomYieldInstruction):
                    c.Child = Start(c.Owner, e);
                    c.Waiting = c.Child;
                    break;
            }
        }

        static bool Ready(Coroutine c, Phase phase)
        {
            switch (c.Waiting)
            {
                case null: return phase == Phase.Update;
                case WaitForSeconds _: return phase == Phase.Update && Time.time >= c.WaitUntilTime;
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case CustomYieldInstruction cy: return phase == Phase.Update && !cy.keepWaiting;
                case Coroutine child: return phase == Phase.Update && child.Done;
                case AsyncOperation op: return phase == Phase.Update && op.isDone;
                default: return phase == Phase.Update;
            }
        }

        internal static void Resume(Phase phase)
        {
            foreach (var c in running.ToArray())
            {
                if (c.Done) continue;
                if (c.Owner == null || !c.Owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                // A coroutine started earlier in this frame, for example from Update, that yielded
                // null is ready at once and steps again in this same frame. Unity resumes a yield
                // of null on the next frame.
                if (Ready(c, phase)) Step(c);
            }
        }
    }
}
