/*
 * Turns a frame range of a sprite group into a timed sequence of animation commands. Each step
 * yields a SetFrame for the current frame and then a Delay, and moves the frame by direction
 * between minFrame and maxFrame. The generators differ only in what happens at the ends of the
 * range: wrap around, bounce, or stop. IssueTriggers can wrap any of these sequences to fire
 * marker triggers as frames are shown, and Wait only ever yields WaitForUpdate.
 */
using System.Collections.Generic;
using Squared.Game;
using Squared.Game.Animation;

namespace LabyrinthModel {
    public static class BasicAnimations {
        public static IEnumerator<AnimCmd> Loop<T> (
            T group, long delay, int minFrame, int maxFrame, int direction, int loopCount
        ) {
            // Starts at minFrame for a positive direction and at maxFrame otherwise, zero
            // included.
            int frame = (direction > 0) ? minFrame : maxFrame;
            var sf = new SetFrame {
                Group = group
            };
            var d = new Delay {
                Duration = delay
            };

            while (true) {
                // The same SetFrame and Delay instances are changed and yielded on every step, so
                // a consumer must read Frame before it advances the sequence.
                sf.Frame = frame;
                yield return sf;
                yield return d;

                frame += direction;
                if (frame > maxFrame)
                {
                    // Post-decrement tests the old count, so loopCount 0 plays the range once and
                    // loopCount 1 plays it twice. For min 0, max 2, direction 1 and loopCount 1
                    // the frames are 0,1,2,0,1,2.
                    if (loopCount-- <= 0)
                        break;
                    frame = minFrame;
                }
                else if (frame < minFrame)
                {
                    if (loopCount-- <= 0)
                        break;
                    frame = maxFrame;
                }
            }
        }

        public static IEnumerator<AnimCmd> PingPong<T>(
            T group, long delay, int minFrame, int maxFrame, int direction, int loopCount
        )
        {
            int frame = (direction > 0) ? minFrame : maxFrame;
            var sf = new SetFrame
            {
                Group = group
            };
            var d = new Delay
            {
                Duration = delay
            };

            while (true)
            {
                sf.Frame = frame;
                yield return sf;
                yield return d;

                frame += direction;
                // A single-frame range has nothing to bounce between, so every step uses up one
                // loop.
                if (maxFrame == minFrame) 
                {
                    if (loopCount-- <= 0)
                        break;
                    frame = minFrame;
                }
                else if (frame < minFrame)
                {
                    if (loopCount-- <= 0)
                        break;
                    // A bounce skips the endpoint just shown and uses up one loop. For min 0, max
                    // 2, direction 1 and loopCount 1 the frames are 0,1,2,1,0, and the sequence
                    // stops when the frame drops below 0.
                    frame = minFrame + 1;
                    direction = 1;
                }
                else if (frame > maxFrame)
                {
                    if (loopCount-- <= 0)
                        break;
                    frame = maxFrame - 1;
                    direction = -1;
                }
            }
        }

        public static IEnumerator<AnimCmd> OneShot<T> (
            T group, long delay, int minFrame, int maxFrame, int direction
        ) {
            int frame = (direction > 0) ? minFrame : maxFrame;
            var sf = new SetFrame {
                Group = group
            };
            var d = new Delay {
                Duration = delay
            };

            // Ends as soon as the frame leaves the range, so min 0, max 2 and direction -1 yield
            // 2,1,0.
            while ((frame <= maxFrame) && (frame >= minFrame)) {
                sf.Frame = frame;
                yield return sf;
                yield return d;

                frame += direction;
            }
        }

        public static IEnumerator<AnimCmd> Wait() {
            while (true)
                yield return new WaitForUpdate();
        }

        public static IEnumerator<AnimCmd> IssueTriggers (
            IEnumerator<AnimCmd> inner, ISpriteContext context
        ) {
            // The using disposes the inner sequence when this wrapper finishes or is disposed.
            using (inner)
            while (inner.MoveNext()) {
                // A frame's triggers are broadcast before its SetFrame is passed on. Group must be
                // a SpriteGroup, or the cast throws.
                var sf = inner.Current as SetFrame;
                if (sf != null) {
                    var group = (SpriteGroup)sf.Group;

                    var groupMarkers = group.Markers;
                    foreach (var gm in groupMarkers.Values) {
                        var frameInfo = gm.ResolveFrameInfo(sf.Frame);
                        if (frameInfo == null)
                            continue;
                        var trigger = frameInfo.Trigger;
                        if (trigger == null)
                            continue;
                        // The marker's coordinates for this frame are local to the target and are
                        // converted to world space for the broadcast.
                        var worldPosition = context.Target.ToWorldSpace(new Microsoft.Xna.Framework.Vector2(frameInfo.X, frameInfo.Y));
                        context.Target.EventBus.Broadcast(context.Target, trigger, new TriggerInfo(gm.Marker.Name, worldPosition, context.Target.TriggerContext));
                    }
                }

                yield return inner.Current;
            }
        }
    }
}
