/*
 * Holds a sprite definition made of named animations, markers and frame groups, where each group
 * comes from one folder of PNG frames. Initialize must run before LoadContent, because it links
 * animations back to the sprite, fills Groups from the folders when none were deserialized, and
 * attaches each marker to the groups it names. Validate, run before LoadContent, checks
 * cross-references and clears Referenced on unused groups, so those groups may lack frame data.
 * PlayAnimation starts a named animation on an animator, and Dispose releases the group textures
 * and empties every dictionary.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.IO;
using System.Xml.Serialization;
using Squared.Task;
using Squared.Game;
using Squared.Game.Graph;
using Squared.Game.Animation;
using System.Globalization;
using System.Linq;

namespace LabyrinthModel {
    public class Sprite : IContentNode, INode, INamedObject, IDisposable {
        [XmlIgnore]
        public Dictionary<string, SpriteAnimation> Animations = new Dictionary<string, SpriteAnimation>();
        [XmlIgnore]
        public Dictionary<string, SpriteMarker> Markers = new Dictionary<string, SpriteMarker>();
        /// <summary>
        /// Null until it is deserialized or filled by BuildGroupsFromRawFiles; keyed by folder
        /// name.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, SpriteGroup> Groups;
        /// <summary>
        /// Folder relative to the content root whose subfolders each become one group.
        /// </summary>
        [XmlElement("Path")]
        public string GroupPath;
        public string Name {
            get;
            set;
        }

        public void Initialize (string contentRoot) {
            foreach (var animation in Animations.Values)
                animation.Sprite = this;

            if (Groups == null)
                BuildGroupsFromRawFiles(contentRoot);

            // A group name missing from Groups throws KeyNotFoundException. The marker's key
            // becomes the group-marker key, so running Initialize twice throws on the duplicate
            // Add.
            foreach (var kvp in Markers)
            foreach (var markerGroup in kvp.Value.Groups) {
                var group = Groups[markerGroup.Name];
                group.Markers.Add(kvp.Key, new SpriteGroupMarker {
                    Group = group,
                    GroupInfo = markerGroup,
                    Marker = kvp.Value
                });
            }
        }        

        IEnumerable<INode> INode.GetChildren () {
            foreach (var marker in Markers.Values)
                yield return marker;

            foreach (var anim in Animations.Values)
                yield return anim;
        }

        void INode.AddChild (INode child) {
            // Animations are initialized with this sprite before they are stored. Dictionary.Add
            // throws on a duplicate name, and children of any other type are ignored.
            var anim = child as SpriteAnimation;
            if (anim != null) {
                anim.Initialize(this);
                Animations.Add(anim.Name, anim);
                return;
            }

            var marker = child as SpriteMarker;
            if (marker != null) {
                Markers.Add(marker.Name, marker);
                return;
            }
        }

        static bool TryParseInt (string s, out int result) {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        internal string[] LocateFrames (string sourcePath) {
            return Directory.GetFiles(sourcePath, "*.png")
                .OrderBy((fn) => {
                    var shortname = Path.GetFileNameWithoutExtension(fn);
                    var ls = shortname.LastIndexOf('_');
                    var suffix = (ls >= 0) ? shortname.Substring(ls + 1) : shortname;
                    int index;
                    if (TryParseInt(suffix, out index))
                        return String.Format("{0:000000}", index);
                    return shortname;
                }).ToArray();
        }

        public void BuildGroupsFromRawFiles (string contentRoot) {
            Groups = new Dictionary<string, SpriteGroup>();
            var root = Path.Combine(contentRoot, GroupPath);
            var groupPaths = Directory.GetDirectories(root);
            foreach (var groupPath in groupPaths) {
                var name = Path.GetFileName(groupPath);
                // Subfolders whose names begin with a dot are skipped.
                if (name.StartsWith("."))
                    continue;

                var frames = LocateFrames(Path.Combine(root, name));
                var group = new SpriteGroup {
                    Name = name,
                    FramePaths = frames,
                };

                Groups.Add(name, group);
            }
        }

        public IEnumerator<object> LoadContent (IContentLoader contentLoader) {
            foreach (var group in Groups.Values) {
                // Groups that already have frames are skipped, so repeated calls load only what is
                // missing.
                if (group.Frames != null)
                    continue;
                if (group.FramePaths == null) {
                    // A group without frame paths is an error only while Referenced is set;
                    // Validate clears that flag for groups no animation uses.
                    if (group.Referenced)
                        throw new InvalidDataException("Group has no frame data");
                    continue;
                }

                var framePaths = group.FramePaths;
                Texture2D[] frames = new Texture2D[framePaths.Length];
                Point[] frameSizes = new Point[framePaths.Length];

                for (int i = 0; i < frames.Length; i++) {
                    var framePath = framePaths[i];
                    var f = contentLoader.LoadContent<Texture2D>(framePath);
                    // Yields the pending load to the scheduler that drives this iterator; Result
                    // is read only after the iterator resumes.
                    yield return f;

                    frames[i] = f.Result;
                    frameSizes[i] = new Point(frames[i].Width, frames[i].Height);
                }

                // Frames and sizes are stored only after every frame of the group has loaded.
                group.Frames = frames;
                group.FrameSizes = frameSizes;
            }
        }
        public string Validate () {
            var problems = new List<string>();

            // Referenced is worked out from scratch: every group is cleared first, then each group
            // an animation names is set again.
            foreach (var kvp in Groups)
                kvp.Value.Referenced = false;

            foreach (var kvp in Animations) {
                SpriteGroup group = null;
                if (kvp.Value.GroupInfo.Name != null)
                    Groups.TryGetValue(kvp.Value.GroupInfo.Name, out group);
                if (group != null)
                    group.Referenced = true;

                if (
                    (kvp.Value.GroupInfo.Name != null) &&
                    (group == null)
                )
                    problems.Add(String.Format("Animation {0} references nonexistent group {1}", kvp.Key, kvp.Value.GroupInfo.Name));
                // Next and branch targets must name animations of this same sprite.
                if (
                    (kvp.Value.NextInfo.Name != null) &&
                    !Animations.ContainsKey(kvp.Value.NextInfo.Name)
                )
                    problems.Add(String.Format("Animation {0} references nonexistent animation {1}", kvp.Key, kvp.Value.NextInfo.Name));

                if (kvp.Value.Branches != null) {
                    foreach (var branch in kvp.Value.Branches) {
                        if (!Animations.ContainsKey(branch.Name))
                            problems.Add(String.Format("Animation {0} references nonexistent animation {1}", kvp.Key, branch.Name));
                    }
                }
            }

            // Returns null when there are no problems; otherwise one line per problem under a
            // heading that names the sprite.
            if (problems.Count > 0)
                return string.Format("Sprite validation failed on {0}:\n{1}", Name, String.Join("\n", problems.ToArray()));
            else
                return null;
        }

        public static SpriteAnimation PlayAnimation (Sprite sprite, ISpriteContext context, Animator animator, string animationName, string wrapperName) {
            SpriteAnimation anim;
            if (sprite.Animations.TryGetValue(animationName, out anim)) {
                Func<IEnumerator<AnimCmd>, IEnumerator<AnimCmd>> wrapper = null;
                // The wrapper is looked up once, here, and captured. The factory handed to the
                // animator builds a fresh run of the animation and wraps it when a wrapper was
                // found.
                if (wrapperName != null)
                    wrapper = context.GetWrapper(wrapperName);
                animator.SetAnimation(() => (wrapper != null) 
                    ? wrapper(anim.Run(context))
                    : anim.Run(context)
                );
                return anim;
            }

            // An unknown animation name leaves the animator unchanged.
            return null;
        }

        public void Dispose () {
            // Each group disposes its own textures before the dictionaries are emptied.
            foreach (var group in Groups.Values)
                group.Dispose();

            Groups.Clear();
            Animations.Clear();
            Markers.Clear();
        }
    }
}
