/*
 * Holds the two player entities and, in Apply, installs them on the game.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Input;
using LabyrinthModel;
using Labyrinth.Render;
using System.Xml.Serialization;
using Squared;
using Squared.Game;
using Squared.Util;
using Squared.Task;

namespace Labyrinth {
    public class Players {
        public Aram Aram;
        public Kimiya Kimiya;

        /// <summary>
        /// Apply marks Aram spawned, stores both entities on the game, gives Aram to the player
        /// controller, and attaches the audio listener to the camera.
        /// </summary>
        public void Apply (Game game) {
            Aram.Spawned();
            game.Aram = Aram;
            game.Kimiya = Kimiya;
            game.PlayerController.Player = Aram;
            game.Audio.Listener = game.Camera;
        }
    }
}
