// Stand-in for Squared.Game.Animation: animation commands, the Animator that steps them in game time, and the Chain / SwitchIf combinators.
using System;
using System.Collections.Generic;
using Squared.Util;

namespace Squared.Game.Animation {
    public abstract class AnimCmd {
        // Applies the command; true stops the animator stepping until its next Update.
        public abstract bool Invoke (Animator animator);
    }

    public class SetFrame : AnimCmd {
        public object Group;
        public int Frame;

        public override bool Invoke (Animator animator) {
            animator.SetFrame(Group, Frame);
            return false;
        }
    }

    // Waits Duration ticks of the animator's time, divided by its speed.
    public class Delay : AnimCmd {
        public long Duration;

        public override bool Invoke (Animator animator) {
            return animator.Delay(Duration);
        }
    }

    public class WaitForUpdate : AnimCmd {
        public override bool Invoke (Animator animator) {
            return true;
        }
    }

    public class Animator {
        public ITimeProvider TimeProvider;
        IEnumerator<AnimCmd> _Animation, _Stepping;
        long _SuspendUntil;
        float _Speed = 1;

        public object Group { get; private set; }
        public int Frame { get; private set; }

        long Now {
            get { return (TimeProvider ?? Time.DefaultTimeProvider).Ticks; }
        }

        public void SetFrame (object group, int frame) {
            Group = group;
            Frame = frame;
        }

        public void SetSpeed (float speed) {
            _Speed = speed;
        }

        // Replaces the running animation (disposing it) with a fresh one from the factory; the next Update starts stepping it.
        public void SetAnimation (Func<IEnumerator<AnimCmd>> animation) {
            var old = _Animation;
            _Animation = animation();
            _SuspendUntil = Now;
            if ((old != null) && (old != _Stepping))
                old.Dispose();
        }

        // A delay that ends before now is made up at once, but never by more than one delay, so a long pause does not replay frames.
        internal bool Delay (long duration) {
            var ticks = (long)(duration / _Speed);
            if (ticks <= 0)
                return true;
            _SuspendUntil = Math.Max(_SuspendUntil, Now - ticks) + ticks;
            return false;
        }

        // Runs commands until one waits for a later update or time, or the animation ends (the last frame stays).
        public void Update () {
            var now = Now;
            while ((_Animation != null) && (now >= _SuspendUntil)) {
                var animation = _Stepping = _Animation;
                bool more;
                try {
                    more = animation.MoveNext();
                } finally {
                    _Stepping = null;
                }

                if (animation != _Animation) {
                    // It set another animation while stepping.
                    animation.Dispose();
                } else if (!more) {
                    _Animation = null;
                    animation.Dispose();
                } else if (animation.Current.Invoke(this)) {
                    break;
                }
            }
        }
    }

    public static class AnimationExtensions {
        // Plays first to its end, then the animation next() creates.
        public static IEnumerator<AnimCmd> Chain (this IEnumerator<AnimCmd> first, Func<IEnumerator<AnimCmd>> next) {
            using (first)
                while (first.MoveNext())
                    yield return first.Current;

            using (var e = next())
                while (e.MoveNext())
                    yield return e.Current;
        }

        // Plays inner, testing predicate before each of its commands; once it holds, inner is dropped for the animation target() creates.
        public static IEnumerator<AnimCmd> SwitchIf (this IEnumerator<AnimCmd> inner, Func<IEnumerator<AnimCmd>> target, Func<bool> predicate) {
            var switched = false;
            using (inner)
                while (!(switched = predicate()) && inner.MoveNext())
                    yield return inner.Current;

            if (switched)
                using (var e = target())
                    while (e.MoveNext())
                        yield return e.Current;
        }
    }
}
