// Stand-in for UnityEngine.Playables and UnityEngine.Animations (Unity engine): a PlayableGraph of
// clip playables and animation outputs whose times advance when the graph is evaluated (by hand, or
// each frame in the game-time modes). Clips here hold no curves, so evaluating moves no bones.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    internal sealed class GraphData
    {
        internal static readonly List<GraphData> Playing = new List<GraphData>();
        internal string name;
        internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        internal bool playing;
        internal readonly List<PlayableNode> playables = new List<PlayableNode>();
        internal readonly List<OutputNode> outputs = new List<OutputNode>();

        internal void Evaluate(float dt)
        {
            // Only the playables' times move here; no output is posed, unlike Unity, whose
            // Evaluate also writes the animated values to the outputs.
            foreach (var p in playables) p.time += dt * p.speed;
        }

        // Each frame: the playing graphs that follow the game's clock.
        internal static void Tick()
        {
            foreach (var g in Playing.ToArray())
            {
                if (!g.playing || g.mode == DirectorUpdateMode.Manual) continue;
                // DSPClock graphs advance by the unscaled frame time here, unlike Unity, which
                // drives them from the audio clock.
                g.Evaluate(g.mode == DirectorUpdateMode.GameTime ? Time.deltaTime : Time.unscaledDeltaTime);
            }
        }
    }
    internal class PlayableNode { internal GraphData graph; internal double time; internal double speed = 1.0; }
    internal class OutputNode { internal GraphData graph; internal string name; internal PlayableNode source; }

    public struct PlayableHandle { internal PlayableNode node; }
    public struct PlayableOutputHandle { internal OutputNode node; }
    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public struct PlayableGraph
    {
        internal GraphData data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new GraphData { name = name } };

        GraphData Valid => data ?? throw new InvalidOperationException("This PlayableGraph is invalid");

        public void SetTimeUpdateMode(DirectorUpdateMode value) => Valid.mode = value;

        public void Play()
        {
            var d = Valid;
            d.playing = true;
            if (!GraphData.Playing.Contains(d)) GraphData.Playing.Add(d);
        }

        // Advances every playable by deltaTime (times its speed), then poses the outputs.
        public void Evaluate(float deltaTime = 0f) => Valid.Evaluate(deltaTime);
    }

    public static class PlayableExtensions
    {
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable
        {
            var n = playable.GetHandle().node ?? throw new InvalidOperationException("The Playable is invalid");
            n.time = value;
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            var o = output.GetHandle().node ?? throw new InvalidOperationException("The PlayableOutput is invalid");
            var p = value.GetHandle().node;
            if (p != null && p.graph != o.graph) throw new InvalidOperationException("Cannot set a source Playable that belongs to a different graph");
            o.source = p;
        }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        sealed class ClipNode : PlayableNode { internal AnimationClip clip; }
        PlayableHandle handle;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var g = graph.data ?? throw new InvalidOperationException("This PlayableGraph is invalid");
            var n = new ClipNode { graph = g, clip = clip };
            g.playables.Add(n);
            return new AnimationClipPlayable { handle = new PlayableHandle { node = n } };
        }

        public PlayableHandle GetHandle() => handle;
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        sealed class AnimatorOutput : OutputNode { internal Animator target; }
        PlayableOutputHandle handle;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var g = graph.data ?? throw new InvalidOperationException("This PlayableGraph is invalid");
            var n = new AnimatorOutput { graph = g, name = name, target = target };
            g.outputs.Add(n);
            return new AnimationPlayableOutput { handle = new PlayableOutputHandle { node = n } };
        }

        public PlayableOutputHandle GetHandle() => handle;
    }
}
