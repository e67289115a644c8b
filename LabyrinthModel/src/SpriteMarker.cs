/*
 * Holds marker points loaded from XML: each SpriteMarker lists, per sprite group name, frame
 * entries that give an X/Y point and an optional trigger name. SpriteGroupMarker binds one of
 * those group entries to a live SpriteGroup and, for a frame index, finds the entry that applies.
 * Resolve returns that entry's point and CheckTrigger its trigger name. Matches are cached per
 * frame index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Squared.Game;
using System.Xml.Serialization;
using Squared.Task;
using Squared.Game.Graph;

namespace LabyrinthModel {
    public class SpriteMarker : INode, INamedObject {
        /// <summary>
        /// An entry matches one index, an inclusive first/last range, or every frame when neither
        /// is given.
        /// </summary>
        public class _MarkerFrameInfo {
            [XmlAttribute("index")]
            public int Index;
            public bool IndexSpecified;

            [XmlAttribute("first")]
            public int First;
            public bool FirstSpecified;

            [XmlAttribute("last")]
            public int Last;
            public bool LastSpecified;

            [XmlAttribute("x")]
            public float X;
            [XmlAttribute("y")]
            public float Y;

            [XmlAttribute("trigger")]
            public string Trigger;
        }

        [Serializable]
        public class _MarkerGroupInfo {
            [XmlAttribute("name")]
            public string Name;
            [XmlArray("Frames"), XmlArrayItem("Frame")]
            public _MarkerFrameInfo[] Frames;
        }

        public string Name { get; set; }

        [XmlArray("Groups"), XmlArrayItem("Group")]
        public _MarkerGroupInfo[] Groups;

        IEnumerable<INode> INode.GetChildren () {
            yield break;
        }

        void INode.AddChild (INode child) {
            throw new NotImplementedException();
        }
    }

    public class SpriteGroupMarker {
        public SpriteMarker Marker;
        public SpriteMarker._MarkerGroupInfo GroupInfo;
        public SpriteGroup Group;

        /// <summary>
        /// The first entry in array order that matches wins. For entries [{first=2,last=4}, {no
        /// attributes}], frame 3 resolves to the first entry and frame 7 to the catch-all; when
        /// nothing matches, null is returned and not cached, so the scan repeats on the next call.
        /// </summary>
        internal SpriteMarker._MarkerFrameInfo ResolveFrameInfo (int frameIndex) {
            SpriteMarker._MarkerFrameInfo result = null;

            if (!_FrameInfoCache.TryGetValue(frameIndex, out result)) {
                foreach (var fi in GroupInfo.Frames) {
                    var isMatch = false;
                    if (fi.IndexSpecified) {
                        isMatch = Group.ResolveFrameIndex(fi.Index) == frameIndex;
                    } else if (fi.FirstSpecified || fi.LastSpecified) {
                        // A range missing "first" starts at frame 0, and one missing "last" ends
                        // at Group.Count - 1.
                        var first = fi.FirstSpecified ? Group.ResolveFrameIndex(fi.First) : 0;
                        var last = fi.LastSpecified ? Group.ResolveFrameIndex(fi.Last) : Group.Count - 1;

                        isMatch |= (frameIndex >= first) && (frameIndex <= last);
                    } else {
                        isMatch = true;
                    }

                    if (isMatch) {
                        result = fi;
                        break;
                    }
                }

                if (result != null)
                    _FrameInfoCache[frameIndex] = result;
            }

            return result;
        }

        /// <summary>
        /// Keyed by frame index and never cleared, so later changes to GroupInfo.Frames or Group
        /// are not seen for frames already cached.
        /// </summary>
        Dictionary<int, SpriteMarker._MarkerFrameInfo> _FrameInfoCache = new Dictionary<int, SpriteMarker._MarkerFrameInfo>();

        public string CheckTrigger (SpriteMarker._MarkerFrameInfo frameInfo) {
            if (frameInfo == null)
                return null;

            return frameInfo.Trigger;
        }

        public string CheckTrigger (int frameIndex) {
            var frameInfo = ResolveFrameInfo(frameIndex);
            return CheckTrigger(frameInfo);
        }

        /// <summary>
        /// Returns the entry's X and Y exactly as given in the data, or null when no entry matches
        /// the frame.
        /// </summary>
        public Vector2? Resolve (int frameIndex) {
            var group = Group[frameIndex];
            var fi = ResolveFrameInfo(frameIndex);

            if (fi == null)
                return null;

            var result = new Vector2(fi.X, fi.Y);
            return result;
        }
    }
}
