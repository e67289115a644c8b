using System;
using System.IO;
using System.Reflection;
using LabyrinthModel;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game.Graph;
using Squared.Task;

namespace Labyrinth {
    /// <summary>
    /// Loads assets on worker threads. Node graphs (StringTable and other INode types) are read by
    /// XmlNodeSerializer from "name.xml" under the content root, found beside the program as the
    /// ContentManager finds it (a name with an extension, or a full path, is read as it is);
    /// everything else comes from the ContentManager under the resource lock.
    /// </summary>
    public class ContentLoader : IContentLoader, IDisposable {
        private static readonly MethodInfo LoadNodeMethod = typeof(XmlNodeSerializer).GetMethod("LoadNode");

        private readonly ContentManager _Content;
        private readonly object _ResourceLock;

        public ContentLoader (ContentManager content, GraphicsDevice graphicsDevice, object resourceLock) {
            _Content = content;
            _ResourceLock = resourceLock;
        }

        public Future<T> LoadContent<T> (string assetName) {
            if (typeof(INode).IsAssignableFrom(typeof(T))) {
                var serializer = new XmlNodeSerializer {
                    StreamOpener = OpenStream,
                    TypeResolver = Game.TypeResolver
                };
                return (Future<T>)LoadNodeMethod.MakeGenericMethod(typeof(T)).Invoke(serializer, new object[] { assetName });
            }

            return Future.RunInThread(() => {
                lock (_ResourceLock)
                    return _Content.Load<T>(assetName);
            });
        }

        private Stream OpenStream (string name) {
            if (!Path.HasExtension(name))
                name += ".xml";

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _Content.RootDirectory, name);
            return File.OpenRead(path.Replace('\\', '/'));
        }

        public void Dispose () {
            _Content.Dispose();
        }
    }
}
