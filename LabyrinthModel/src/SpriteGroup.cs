/*
 * Holds one group's frame textures, optional outline textures, frame sizes, source paths and the
 * sprite markers attached to it. Frames are stored as objects and read back as Texture2D. Negative
 * frame indices count from the end, and Dispose releases the textures.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace LabyrinthModel {
    public class SpriteGroup : IDisposable {
        [XmlIgnore, ContentSerializerIgnore]
        public Dictionary<string, SpriteGroupMarker> Markers = new Dictionary<string, SpriteGroupMarker>();
        public string Name;
        [XmlIgnore]
        public object[] Frames;
        [XmlIgnore]
        public object[] OutlineFrames;
        [XmlIgnore]
        public Point[] FrameSizes;
        [XmlIgnore, ContentSerializerIgnore]
        public string[] FramePaths;
        /// <summary>
        /// Starts true, so a group counts as needed until Validate decides otherwise.
        /// </summary>
        [XmlIgnore]
        public bool Referenced { get; set; }

        public SpriteGroup () {
            Referenced = true;
        }

        [XmlIgnore, ContentSerializerIgnore]
        public Texture2D this[int index] {
            get {
                // Returns null when the stored entry is not a Texture2D.
                return Frames[index] as Texture2D;
            }
        }
        [XmlIgnore, ContentSerializerIgnore]
        public Texture2D this[int index, bool outline] {
            get {
                if (outline) 
                    return OutlineFrames[index] as Texture2D;
                else
                    return Frames[index] as Texture2D;
            }
        }

        /// <summary>
        /// Zero while frames are not loaded, and again after Dispose.
        /// </summary>
        public int Count {
            get {
                if (Frames != null)
                    return Frames.Length;
                else
                    return 0;
            }
        }

        public void Dispose () {
            if (Frames != null) {
                foreach (var frame in Frames)
                    ((Texture2D)frame).Dispose();
                Frames = null;
            }

            if (OutlineFrames != null) {
                foreach (var frame in OutlineFrames)
                    ((Texture2D)frame).Dispose();
                OutlineFrames = null;
            }

            FrameSizes = null;
            // FramePaths is cleared too, so LoadContent can no longer reload this group.
            FramePaths = null;
            Markers.Clear();
        }

        public int ResolveFrameIndex (int frameIndex) {
            // Adds Count only once: with 5 frames, -1 gives 4, but -7 gives -2.
            if (frameIndex < 0)
                return frameIndex + Count;
            else
                return frameIndex;
        }
    }
}
