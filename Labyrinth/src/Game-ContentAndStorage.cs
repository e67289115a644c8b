/*
 * Coroutines that reload tilesets and sprites, from either the compiled content root or the raw
 * content directory, and that deal with controllers and storage. Reloads swap the new dictionary
 * into Game, broadcast a reload event on the game bus and on the current RuntimeLevel's bus, then
 * wait for the draw thread when threaded drawing is on. The storage coroutines fall back to
 * PlayerIndex.One when no controller is active. GetStorageContainer and SelectStorageDevice report
 * failure as a null result or a null device rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Labyrinth.Framework;
using LabyrinthModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Squared.Game;
using Squared.Game.GamerServices;
using Squared.Task;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth
{
    /// <summary>
    /// Each public ProfileToken field names one profiled section of update, draw, issue and present
    /// work.
    /// </summary>
    public class ProfileTokens : ProfileTokenSet
    {
        public ProfileToken Update, UpdateGeometry, UpdateEntities, UpdatePlayer, UpdateRegions, UpdateWater;
        public ProfileToken Draw, DrawTiles, DrawGeometry;

        public ProfileToken Issue;
        public ProfileToken Present;

        public ProfileTokens (Profiler profiler)
            : base(profiler)
        {
        }
    }

    public partial class Game : Microsoft.Xna.Framework.Game, INamedObject, IEventSource
    {
        private struct LookAtItem {
            public Vector2 Position;
            public float Duration;
        }

        public IEnumerator<object> LoadContentCoroutine (ContentLoader loader, bool compiled) {
            Future<Dictionary<string, TileSet>> dTilesets;

            // Compiled content is read from a backslash-terminated folder under
            // Content.RootDirectory. Raw content is read from GetContentPath() with a
            // file-extension filter.
            if (compiled) {
                yield return LoadCompiledContentFromDirectory<TileSet>(
                        loader, Path.GetFullPath(Content.RootDirectory) + "\\tilesets\\"
                    ).Run(out dTilesets);
            } else {
                yield return LoadContentFromDirectory<TileSet>(
                        loader, Path.Combine(GetContentPath(), "tilesets"), "*.tileset"
                    ).Run(out dTilesets);
            }

            // Keep the old dictionary so its tilesets can be disposed once nothing uses them any
            // more.
            var oldTilesets = Tilesets;
            Tilesets = dTilesets.Result;
            EventBus.Broadcast(this, "TilesetsReloaded");
            // The level rebuilds its layers so that they pick up the new tilesets.
            if (RuntimeLevel != null) {
                RuntimeLevel.EventBus.Broadcast(this, "TilesetsReloaded");
                RuntimeLevel.RecreateLayers();
            }
            // The old tilesets are disposed only after queued draw work has finished, so that
            // pending draws that may still use them run first.
            if (UseThreadedDraw)
                _DrawThread.WaitForPendingWork();
            foreach (var ts in oldTilesets.Values)
                ts.Dispose();
        }

        public IEnumerator<object> LoadSpriteSheetsCoroutine(ContentLoader loader, bool compiled) {
            Future<Dictionary<string, Sprite>> dSprites;
            if (compiled) {
                yield return LoadCompiledContentFromDirectory<Sprite>(
                        loader, Path.GetFullPath(Content.RootDirectory) + "\\sprites\\"
                    ).Run(out dSprites);
            }
            else {
                yield return LoadContentFromDirectory<Sprite>(
                        loader, Path.Combine(GetContentPath(), "sprites"), "*.sprite"
                    ).Run(out dSprites);
            }

            var sprites = dSprites.Result;
            // Every sprite is validated before any is installed, so one bad sprite aborts the
            // whole reload.
            var validationErrors = new List<string>();
            foreach (var sprite in sprites.Values) {
                var error = sprite.Validate();

                if (error != null)
                    validationErrors.Add(error);
            }

            // Sprites is replaced only when there are no errors; otherwise the current sprites
            // stay in use.
            if (validationErrors.Count == 0) {
                // We're done with our existing sprites!
                var oldSprites = Sprites;

                Sprites = sprites;
                EventBus.Broadcast(this, "SpritesReloaded");
                if (RuntimeLevel != null) {
                    RuntimeLevel.EventBus.Broadcast(this, "SpritesReloaded");
                }
                if (UseThreadedDraw)
                    _DrawThread.WaitForPendingWork();
            } else {
                // All validation messages are joined, separated by blank lines, into one
                // exception.
                throw new Exception(String.Format("Failed to load sprites: {0}", String.Join("\n\n", validationErrors.ToArray())));
            }
        }

        /// <summary>
        /// Despite its name, this waits for the guide to close and then, if no controller is active
        /// yet, for the first ControllerConnected event.
        /// </summary>
        public IEnumerator<object> WaitForStartButton () {
            if (PluggableGuide.IsVisible)
                yield return WaitForGuideHidden();

            if (!InputControls.ActiveController.HasValue) {
                var f = new Future<PlayerIndex>();
                // The event argument is the PlayerIndex of the controller that connected, and it
                // completes the future being waited on.
                var sub = InputControls.EventBus.Subscribe(
                    null, "ControllerConnected", (e) => {
                        f.SetResult((PlayerIndex)e.Arguments, null);
                    }
                );
                // The finally block removes the subscription even when the coroutine ends early.
                try {
                    yield return f;
                } finally {
                    sub.Dispose();
                }
            }
        }

        public IEnumerator<object> GetStorageContainer (string name) {
            // With no valid storage device, the caller gets a null container instead of an error.
            if (!StorageDeviceIsValid) {
                yield return new Result(null);
                yield break;
            }

            var pi = InputControls.ActiveController ?? PlayerIndex.One;
            Future<StorageContainer> f;

            yield return Storage.GetStorageContainer(pi, _StorageDevice, name).Run(out f);
            // A failed request is also reported as a null container.
            if (f.Failed) {
                yield return new Result(null);
                yield break;
            }

            yield return new Result(f.Result);
        }

        public IEnumerator<object> SelectStorageDevice () {
            if (PluggableGuide.IsVisible)
                yield return WaitForGuideHidden();

            var pi = InputControls.ActiveController ?? PlayerIndex.One;
            Future<StorageDevice> f;

            yield return Storage.SelectStorageDevice(pi).Run(out f);
            // Both a failed selection and a null device clear _StorageDevice, so the game runs
            // without saving after showing the message.
            if ((f.Failed) || (f.Result == null)) {
                _StorageDevice = null;
                yield return ShowMessage("You did not select a storage device. Settings and progress will not be saved.", MessageStyle.Default);
            } else {
                _StorageDevice = f.Result;
            }
        }
    }
}
