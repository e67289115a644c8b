/*
 * Holds a player's numeric id and secret string as two public fields, with no behaviour or checks
 * of its own.
 */
using System.IO.Compression;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Squared.Game;
using LabyrinthModel;
using Squared.Task;

namespace Labyrinth {
    public class PlayerInfo {
        public int PlayerId;
        public string PlayerSecret;
    }
}
