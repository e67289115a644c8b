using System.IO;
using LabyrinthModel;
using Microsoft.Xna.Framework.Graphics;
using Squared.Task;

namespace Labyrinth {
    /// <summary>
    /// The loader content nodes load their own assets through: textures are image files named by
    /// their path (relative to the content path, or full), read on a worker thread under the
    /// game's resource lock; every other asset goes to the ContentLoader.
    /// </summary>
    public class TextureAndContentLoader : IContentLoader {
        public readonly Game Game;
        public readonly ContentLoader ContentLoader;
        public readonly string ContentPath;

        public TextureAndContentLoader (Game game, ContentLoader contentLoader, string contentPath) {
            Game = game;
            ContentLoader = contentLoader;
            ContentPath = contentPath;
        }

        public Future<T> LoadContent<T> (string assetName) {
            if (typeof(T) != typeof(Texture2D))
                return ContentLoader.LoadContent<T>(assetName);

            var path = Path.Combine(ContentPath, assetName).Replace('\\', '/');
            return Future.RunInThread(() => {
                lock (Game.CreateResourceLock)
                    return (T)(object)Texture2D.FromFile(Game.GraphicsDevice, path);
            });
        }
    }
}
