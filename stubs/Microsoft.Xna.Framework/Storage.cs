// Stand-in for XNA 3.1's storage and guide (Microsoft.Xna.Framework.Storage, .GamerServices): a storage device is a folder on disk.
//
// The device's folder is $LABYRINTH_STORAGE when set, else <LocalApplicationData>/SavedGames/<entry assembly name>;
// a container is a subfolder named after it, made when opened.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework.Storage;

namespace Microsoft.Xna.Framework.Storage {
    public sealed class StorageDevice {
        internal StorageDevice () {
        }

        internal static string RootPath {
            get {
                var root = Environment.GetEnvironmentVariable("LABYRINTH_STORAGE");
                if (!String.IsNullOrEmpty(root))
                    return root;
                var entry = Assembly.GetEntryAssembly();
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SavedGames", (entry != null) ? entry.GetName().Name : "Game");
            }
        }

        public bool IsConnected {
            get { return true; }
        }

        public StorageContainer OpenContainer (string titleName) {
            if (String.IsNullOrEmpty(titleName))
                throw new ArgumentNullException("titleName");
            return new StorageContainer(Directory.CreateDirectory(System.IO.Path.Combine(RootPath, titleName)).FullName);
        }
    }

    public sealed class StorageContainer : IDisposable {
        public string Path { get; private set; }

        internal StorageContainer (string path) {
            Path = path;
        }

        public void Dispose () {
        }
    }
}

namespace Microsoft.Xna.Framework.GamerServices {
    // The storage device selector completes at once with the device; the guide is never visible.
    public static class Guide {
        private sealed class Completed : IAsyncResult {
            public StorageDevice Device;
            public object AsyncState { get; set; }
            public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }

        public static bool IsVisible {
            get { return false; }
        }

        public static IAsyncResult BeginShowStorageDeviceSelector (PlayerIndex player, AsyncCallback callback, object state) {
            var result = new Completed { Device = new StorageDevice(), AsyncState = state };
            if (callback != null)
                callback(result);
            return result;
        }

        public static StorageDevice EndShowStorageDeviceSelector (IAsyncResult result) {
            var completed = result as Completed;
            if (completed == null)
                throw new ArgumentException("Not a storage device selector result.", "result");
            return completed.Device;
        }
    }
}
