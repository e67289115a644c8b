/*
 * Groups the materials used for geometry, bitmaps, text and tiles so that a single Dispose
 * releases them all. The keyed sets map a blend mode to a material, and disposing a set disposes
 * every material in it and then empties it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Util;
using Squared.Util.Event;
using Squared.Game;
using Microsoft.Xna.Framework.Input;
using Game = Labyrinth.Game;
using Labyrinth.Render;
using LabyrinthModel;

namespace Labyrinth {
    public class MaterialDictionary<TKey> : Dictionary<TKey, Material>, IDisposable {
        public MaterialDictionary () 
            : base () {
        }

        public MaterialDictionary (IEqualityComparer<TKey> comparer)
            : base (comparer) {
        }

        /// <summary>
        /// Clearing after disposal leaves nothing behind, so a second Dispose disposes nothing
        /// again.
        /// </summary>
        public void Dispose () {
            foreach (var material in Values)
                material.Dispose();
            Clear();
        }
    }

    public class MaterialSet : IDisposable {
        public MaterialDictionary<BlendModes> Geometry;
        public MaterialDictionary<BlendModes> TexturedGeometry;
        public MaterialDictionary<BlendModes> ScreenSpaceGeometry;

        public MaterialDictionary<BlendModes> Bitmap;
        public MaterialDictionary<BlendModes> ScreenSpaceBitmap;

        public DelegateMaterial Glimmer;
        public DelegateMaterial Text;
        public DelegateMaterial BlurredTile;
        public DelegateMaterial Clear;

        /// <summary>
        /// Every field must be assigned before this runs; a null field raises a
        /// NullReferenceException.
        /// </summary>
        public void Dispose () {
            Geometry.Dispose();
            TexturedGeometry.Dispose();
            ScreenSpaceGeometry.Dispose();

            Bitmap.Dispose();
            ScreenSpaceBitmap.Dispose();

            Glimmer.Dispose();
            Text.Dispose();
            BlurredTile.Dispose();

            Clear.Dispose();
        }
    }
}
