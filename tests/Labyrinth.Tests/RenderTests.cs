using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Labyrinth.Render;
using Microsoft.Xna.Framework;
using Xunit;

namespace Labyrinth.Tests {
    public class RenderTests {
        [Fact]
        public void ALevelFrameIssuesItsBatchesInLayerOrder () {
            TestGame.StartNewGame();
            TestGame.Step(2);
            var game = TestGame.Game;
            // One frame of the running level built by the game's own Draw, then prepared and issued as its draw thread does.
            var frame = game.PendingFrame = game.RenderManager.CreateFrame();
            game.GetType().GetMethod("Draw", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, new object[] { new GameTime() });
            frame.Prepare();
            var batches = (List<Batch>)typeof(Frame).GetField("_Batches", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(frame);
            Assert.Equal(batches.Select(b => b.Layer).OrderBy(l => l), batches.Select(b => b.Layer));
            // The clear, the level's tile layers, its entities, the HUD and its text are all in the frame.
            Assert.IsType<ClearBatch>(batches[0]);
            Assert.Contains(batches, b => (b is BitmapBatch) && (b.Layer > DrawLayers.Background) && (b.Layer < DrawLayers.Middle));
            Assert.Contains(batches, b => (b is BitmapBatch) && (b.Layer == DrawLayers.Middle));
            Assert.Contains(batches, b => (b is BitmapBatch) && (b.Layer > (int)HUDSortBases.Commonwealth));
            Assert.Contains(batches, b => b is StringBatch);
            frame.Draw();
        }
    }
}
