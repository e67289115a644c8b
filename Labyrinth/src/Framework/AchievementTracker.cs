/*
 * Keeps achievement definitions and a running tally of named game events. The load and save
 * methods are iterator tasks that yield futures and must be driven by a task scheduler.
 * NotifyEvent does nothing until both Events and Achievements are set. Events is set by
 * CreateEventData or LoadEventData, and Achievements by LoadAchievements. The tally is kept in
 * "events.xml" in a storage container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Squared.Game.Serialization;
using Squared.Game;
using Squared.Util;
using Squared.Task;
using Microsoft.Xna.Framework.Storage;

namespace Labyrinth.Framework {
    public class AchievementTracker {
        public StringValueDictionary<EventData> Events;
        public System.Collections.Generic.Dictionary<string, Achievement> Achievements;
        public readonly Game Game;

        public AchievementTracker (Game game) {
            Game = game;
        }

        /// <summary>
        /// Opens the file on one worker thread and deserializes it on another; the reader is
        /// disposed there. Achievements is replaced only after every entry is added, so a duplicate
        /// ID throws and leaves the previous table in place.
        /// </summary>
        public IEnumerator<object> LoadAchievements (string sourcePath) {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(AchievementList));

            var fStream = Future.RunInThread(() => File.OpenText(sourcePath));
            yield return fStream;

            var fAchievements = Future.RunInThread<AchievementList>(() => {
                using (var reader = fStream.Result)
                    return (AchievementList)serializer.Deserialize(reader);
            });
            yield return fAchievements;

            var achievements = new Dictionary<string, Achievement>();
            foreach (var a in fAchievements.Result)
                achievements.Add(a.ID, a);

            Achievements = achievements;
        }

        public void CreateEventData () {
            Events = new StringValueDictionary<EventData>();
        }

        /// <summary>
        /// Falls back to an empty tally when the container or the load fails or yields null. The
        /// container is disposed on every path after it is obtained.
        /// </summary>
        public IEnumerator<object> LoadEventData () {
            Future<StorageContainer> fContainer;
            yield return Game.GetStorageContainer("Inferus Saved Games").Run(out fContainer);

            if ((fContainer.Failed) || (fContainer.Result == null)) {
                this.CreateEventData();
                yield break;
            }

            var container = fContainer.Result;
            using (container) {
                Future<StringValueDictionary<EventData>> fEvents;
                yield return container.LoadFromStorage<StringValueDictionary<EventData>>("events.xml").Run(out fEvents);

                if ((fEvents.Failed) || (fEvents.Result == null)) {
                    this.CreateEventData();
                    yield break;
                }

                this.Events = fEvents.Result;
            }
        }

        public IEnumerator<object> SaveEventData () {
            Future<StorageContainer> fContainer;
            yield return Game.GetStorageContainer("Inferus Saved Games").Run(out fContainer);

            // Without a container nothing is saved, and the tally in memory is kept.
            if ((fContainer.Failed) || (fContainer.Result == null))
                yield break;

            var container = fContainer.Result;
            using (container) {
                var fEvents = container.SaveToStorage("events.xml", Events);

                yield return fEvents;
            }
        }

        /// <summary>
        /// Calling NotifyEvent("kill", "imp") twice gives Count 2 and Data["imp"] = 2. Calling
        /// NotifyEvent("kill", 5) raises only Count.
        /// </summary>
        public void NotifyEvent (string type, object data) {
            if (Events == null)
                return;
            if (Achievements == null)
                return;

            // Because this check follows the load guards, a null type is ignored while data is
            // still unloaded.
            if (type == null)
                throw new InvalidOperationException();

            EventData ed;
            if (!Events.TryGetValue(type, out ed))
                Events[type] = ed = new EventData {
                    Name = type
                };

            ed.Count += 1;

            var dataStr = data as string;
            if (dataStr == null)
                return;

            if (ed.Data == null)
                ed.Data = new StringValueDictionary<int>();

            int dataCount;
            if (!ed.Data.TryGetValue(dataStr, out dataCount))
                ed.Data[dataStr] = 1;
            else
                ed.Data[dataStr] = dataCount + 1;
        }

        /// <summary>
        /// Tally for one event type. Count counts every call, and Data counts each string payload;
        /// Data stays null until the first string payload arrives.
        /// </summary>
        public class EventData {
            public string Name;
            public int Count;
            public StringValueDictionary<int> Data;
        }
    }
}
