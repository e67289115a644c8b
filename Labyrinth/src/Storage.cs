/*
 * Wraps storage-device selection, container opening and XML loading and saving as scheduler tasks
 * that report their value by yielding a Result. The blocking steps, which are opening a container
 * and serializing or deserializing, run through Future.RunInThread while the task waits on the
 * future. A caller selects a device, opens a container on it, then loads or saves files through
 * the extension methods.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using Squared.Game.GamerServices;
using System.Collections.Generic;
using Squared.Task;

namespace Labyrinth {
    static class Storage {
        /// <summary>
        /// Every player counts as signed in, so the sign-in steps in SelectStorageDevice never run.
        /// </summary>
        public static bool IsGamerSignedIn (PlayerIndex player) {
            return true;
        }

        public static IEnumerator<object> SignInGamer (PlayerIndex player) {
            yield break;
        }

        public static IEnumerator<object> SelectStorageDevice (PlayerIndex player) {
            if (!IsGamerSignedIn(player)) {
                yield return SignInGamer(player);
            }

            if (!IsGamerSignedIn(player)) {
                yield return new Result(null);
            }

            var fDevice = new Future<StorageDevice>();
            // Bridges the begin/end selector call to a future, whose callback supplies the chosen
            // device with no error.
            PluggableGuide.BeginShowStorageDeviceSelector(
                player, (result) => {
                    fDevice.SetResult(PluggableGuide.EndShowStorageDeviceSelector(result), null);
                }, null
            );
            yield return fDevice;

            // A failed selection, no device or a disconnected device each yields a null Result.
            if (fDevice.Failed) {
                yield return new Result(null);
            } else if (fDevice.Result == null) {
                yield return new Result(null);
            } else if (!fDevice.Result.IsConnected) {
                yield return new Result(null);
            }

            yield return new Result(fDevice.Result);
        }

        public static IEnumerator<object> GetStorageContainer (
            PlayerIndex player, StorageDevice device, string containerName
        ) {
            // Opens the container on a worker thread, and a failure yields a null Result rather
            // than an exception.
            var fContainer = Future.RunInThread(
                new Func<StorageDevice, StorageContainer>((d)=>d.OpenContainer(containerName)), device
            );
            yield return fContainer;

            if (fContainer.Failed) {
                yield return new Result(null);
            }

            yield return new Result(fContainer.Result);
        }

        private static Stream OpenStorageStream (StorageContainer container, string filename, FileAccess access) {
            var fullPath = Path.Combine(container.Path, filename);
            // Writes create or overwrite the file. Reads use FileMode.Open, which requires the
            // file to exist.
            var mode = (access == FileAccess.Write) ? FileMode.Create : FileMode.Open;
            var stream = File.Open(fullPath, mode, access);
            return stream;
        }

        public static IEnumerator<object> LoadFromStorage<T> (this StorageContainer container, string filename) {
            // Because this is an iterator, the null check and file opening run only when the task
            // first advances, not at call time.
            if (container == null)
                throw new ArgumentNullException("container");

            using (Stream s = OpenStorageStream(container, filename, FileAccess.Read)) {
                // Deserializes on a worker thread while the stream stays open. The stream is
                // closed only after the future completes, and the value comes back as object for
                // the caller to cast.
                var fInput = Future.RunInThread(new Func<Stream, object>(DeserializeStream<T>), s);
                yield return fInput;
                s.Close();
                yield return new Result(fInput.Result);
            }
        }

        public static IEnumerator<object> SaveToStorage<T> (
            this StorageContainer container, string filename, T obj
        ) {
            if (container == null)
                throw new ArgumentNullException("container");

            using (Stream s = OpenStorageStream(container, filename, FileAccess.Write)) {
                // Serializes into the open stream on a worker thread, and the task waits for it
                // before closing the file.
                var fSerialize = Future.RunInThread(
                    new Action<Stream>((System.IO.Stream _)=>{
                        var serializer = new XmlSerializer(typeof(T));
                        serializer.Serialize(_, obj);
                    }), s
                );
                yield return fSerialize;
                s.Close();
                var temp = fSerialize.Result;
            }
        }

        private static object DeserializeStream<T> (Stream s) {
            var serializer = new XmlSerializer(typeof(T));
            return serializer.Deserialize(s);
        }
    }
}
