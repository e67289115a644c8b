/*
 * Describes one sprite animation loaded from XML and, in Run, turns it into an
 * IEnumerator<AnimCmd> by layering wrappers. The layers are a base frame sequence from the group
 * and Frames settings, then an optional native wrapper, trigger issuing, conditional branch
 * switches and a chain to the next animation. Group, wrapper and predicate names are resolved
 * through the ISpriteContext when Run is called, while branch targets and the next animation are
 * looked up only when their lambdas are invoked. TriggerInfo carries a marker name, a location and
 * a trigger context, and exposes them through IHasAnchor and IHasTriggerContext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Game.Animation;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Squared.Game.Graph;
using Squared.Task;

namespace LabyrinthModel {
    public class SpriteAnimation : INode, INamedObject {
        public enum LoopMode {
            OneShot,
            Repeat,
            PingPong
        }

        public struct _GroupInfo {
            [XmlAttribute("name")]
            public string Name;
        }

        /// <summary>
        /// Each bool named after a field plus "Specified" follows the XmlSerializer convention of
        /// recording whether that attribute was present, and Run uses these flags to choose
        /// defaults for missing attributes.
        /// </summary>
        public struct _FramesInfo {
            [XmlAttribute("delay")]
            public float Delay;
            
            [XmlAttribute("first")]
            public int First;
            public bool FirstSpecified;
            
            [XmlAttribute("last")]
            public int Last;
            public bool LastSpecified;
            
            [XmlAttribute("direction")]
            public int Direction;
            public bool DirectionSpecified;

            [XmlAttribute("loop")]
            public LoopMode Loop;
            
            /// <summary>
            /// A LoopCount of zero or less, including an absent attribute, is treated by Run as
            /// Int32.MaxValue loops.
            /// </summary>
            [XmlAttribute("loopCount")]
            public int LoopCount;
        }

        public struct _NextInfo {
            [XmlAttribute("name")]
            public string Name;
        }

        public struct _BranchInfo {
            [XmlAttribute("name")]
            public string Name;

            [XmlAttribute("if")]
            public string Predicate;
        }

        public struct _NativeWrapperInfo {
            [XmlAttribute("name")]
            public string Name;
        }

        public string Name { get; set; }

        [XmlElement("Group")]
        public _GroupInfo GroupInfo;
        [XmlElement("Frames")]
        public _FramesInfo FramesInfo;

        [XmlElement("Next")]
        public _NextInfo NextInfo;
        [XmlArray("Branches"), XmlArrayItem("Branch")]
        public _BranchInfo[] Branches;

        [XmlElement("NativeWrapper")]
        public _NativeWrapperInfo NativeWrapperInfo;

        /// <summary>
        /// Not serialized; it is set only through Initialize.
        /// </summary>
        [XmlIgnore, ContentSerializerIgnore]
        public Sprite Sprite;
        
        /// <summary>
        /// Returns null when no group name was given, and Run then falls back to
        /// BasicAnimations.Wait with no frames.
        /// </summary>
        public SpriteGroup GetGroup (ISpriteContext context) {
            if (GroupInfo.Name == null)
                return null;

            return context.GetGroup(GroupInfo.Name);
        }

        public SpriteAnimation GetNextAnimation (ISpriteContext context) {
            if (NextInfo.Name == null)
                return null;

            return context.GetAnimation(NextInfo.Name);
        }

        /// <summary>
        /// The layers are applied innermost first, so the next-animation chain wraps the branches,
        /// which wrap the triggers, which wrap the native wrapper and the base sequence.
        /// </summary>
        public IEnumerator<AnimCmd> Run (ISpriteContext context) {
            var group = GetGroup(context);

            IEnumerator<AnimCmd> e;
            if (group == null)
                e = BasicAnimations.Wait();
            else {
                // Delay is read in milliseconds and converted to ticks, so a delay of 50 becomes
                // 500000 ticks.
                var delay = (long)(FramesInfo.Delay * TimeSpan.TicksPerMillisecond);
                var direction = FramesInfo.DirectionSpecified ? FramesInfo.Direction : 1;
                var first = FramesInfo.FirstSpecified ? FramesInfo.First : 0;
                // Without a "last" attribute the value -1 is used and passed through
                // group.ResolveFrameIndex like any other index.
                var last = FramesInfo.LastSpecified ? FramesInfo.Last : -1;
                var loop = FramesInfo.LoopCount <= 0 ? Int32.MaxValue : FramesInfo.LoopCount;

                first = group.ResolveFrameIndex(first);
                last = group.ResolveFrameIndex(last);

                // Any mode other than Repeat or PingPong, OneShot included, builds a one-shot
                // sequence that ignores the loop count.
                switch (FramesInfo.Loop) {
                    case LoopMode.Repeat:
                        e = BasicAnimations.Loop(group, delay, first, last, direction, loop);
                        break;
                    case LoopMode.PingPong:
                        e = BasicAnimations.PingPong(group, delay, first, last, direction, loop);
                        break;
                    default:
                        e = BasicAnimations.OneShot(group, delay, first, last, direction);
                        break;
                }
            }

            if (NativeWrapperInfo.Name != null) {
                var wrapper = context.GetWrapper(NativeWrapperInfo.Name);
                // When the context has no wrapper under that name, the sequence is left unwrapped.
                if (wrapper != null)
                    e = wrapper(e);
            }

            // Triggers are only added when the animation has a group and that group has at least
            // one marker.
            if (context.EnableTriggers && (group != null) && (group.Markers.Count > 0))
                e = BasicAnimations.IssueTriggers(e, context);

            if (context.EnableBranches && ((Branches != null) && (Branches.Length > 0))) {
                // Walking the array backwards makes Branches[0] the last SwitchIf applied and so
                // the outermost wrapper.
                for (var i = Branches.Length - 1; i >= 0; i--) {
                    var branch = Branches[i];

                    // The predicate is compiled now, during Run, but the target animation is
                    // looked up only when the lambda is invoked; branch is declared inside the
                    // loop, so each lambda captures its own entry.
                    e = e.SwitchIf(
                        () => context.GetAnimation(branch.Name).Run(context),
                        context.CompileExpression(branch.Predicate)
                    );
                }
            }

            if (context.EnableBranches && (NextInfo.Name != null)) {
                e = e.Chain(() => GetNextAnimation(context).Run(context));
            }

            return e;
        }

        public void Initialize (Sprite sprite) {
            Sprite = sprite;
        }

        IEnumerable<INode> INode.GetChildren () {
            yield break;
        }

        void INode.AddChild (INode child) {
            throw new NotImplementedException();
        }
    }

    public class TriggerInfo : IHasAnchor, IHasTriggerContext {
        public readonly string MarkerName;
        public readonly string TriggerContext;
        public readonly Vector2 Location;

        public TriggerInfo (string markerName, Vector2 location, string triggerContext) {
            MarkerName = markerName;
            Location = location;
            TriggerContext = triggerContext;
        }

        Vector2 IHasAnchor.Anchor {
            get {
                return Location;
            }
        }

        string IHasTriggerContext.TriggerContext {
            get {
                return TriggerContext;
            }
        }

        /// <summary>
        /// Coordinates get one decimal place, so a marker "hand" at (12, 4.5) with context "hit"
        /// prints as "hit @ hand (12.0, 4.5)".
        /// </summary>
        public override string ToString () {
            if (TriggerContext != null)
                return String.Format("{3} @ {0} ({1:#####.0}, {2:#####.0})", MarkerName, Location.X, Location.Y, TriggerContext);
            else
                return String.Format("@ {0} ({1:#####.0}, {2:#####.0})", MarkerName, Location.X, Location.Y);
        }
    }

    public static class LabyrinthModelAssembly {
        public static System.Reflection.Assembly Assembly {
            get {
                return System.Reflection.Assembly.GetExecutingAssembly();
            }
        }
    }
}
