using System;
using System.Collections.Generic;
using System.IO;
using Squared.Game;
using Squared.Util.Event;

namespace Labyrinth {
    /// <summary>
    /// Joins the game to its reporting: Initialize starts the event reporter and loads the
    /// achievement list (achievements.xml in the content folder beside the program) and the saved
    /// event tallies into the achievement tracker; from then on the game's play events go to
    /// EventReporter.NotifyEvent. Update follows the running level, reporting each newly loaded
    /// level by file name and listening to its bus for Aram's deaths, checkpoints and experience,
    /// and for defeated bosses.
    /// </summary>
    public class GameDataReporter : IDisposable {
        public static readonly string[] GameEvents = { "NewGame", "LoadGame", "ChapterSelected" };
        public static readonly string[] PlayerEvents = { "KilledBy", "Checkpoint", "ExperienceGained" };

        public readonly Game Game;

        private readonly List<EventSubscription> _GameSubscriptions = new List<EventSubscription>();
        private readonly List<EventSubscription> _LevelSubscriptions = new List<EventSubscription>();
        private RuntimeLevel _Level;

        public GameDataReporter (Game game) {
            Game = game;
        }

        public void Initialize () {
            Game.EventReporter.Initialize();

            Game.Scheduler.Start(Game.AchievementTracker.LoadAchievements(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Game.Content.RootDirectory, "achievements.xml")
            ));
            Game.Scheduler.Start(Game.AchievementTracker.LoadEventData());

            foreach (var type in GameEvents)
                _GameSubscriptions.Add(Game.EventBus.Subscribe(null, type, Report));
        }

        public void Update () {
            if (Game.RuntimeLevel == _Level)
                return;

            Unsubscribe(_LevelSubscriptions);
            _Level = Game.RuntimeLevel;
            if (_Level == null)
                return;

            Game.EventReporter.NotifyEvent("LevelLoaded", Path.GetFileNameWithoutExtension(_Level.Level.Filename));

            if (_Level.Players != null)
                foreach (var type in PlayerEvents)
                    _LevelSubscriptions.Add(_Level.EventBus.Subscribe(_Level.Players.Aram, type, Report));

            _LevelSubscriptions.Add(_Level.EventBus.Subscribe(null, "Defeated", Report));
        }

        /// <summary>
        /// Event data is kept plain for the service and the tallies: the name of the object the
        /// event is about, the chapter index, or the experience gained.
        /// </summary>
        protected void Report (EventInfo e) {
            object data;

            switch (e.Type) {
                case "ChapterSelected":
                    data = e.Arguments;
                    break;
                case "ExperienceGained":
                    data = Game.PlayerState.UnspentExperience - (int)e.Arguments;
                    break;
                case "Defeated":
                    data = NameOf(e.Source);
                    break;
                default:
                    data = NameOf(e.Arguments);
                    break;
            }

            Game.EventReporter.NotifyEvent(e.Type, data);
        }

        private static string NameOf (object obj) {
            if (obj == null)
                return null;

            var named = obj as INamedObject;
            return (named != null) ? named.Name : obj.GetType().Name;
        }

        private static void Unsubscribe (List<EventSubscription> subscriptions) {
            foreach (var subscription in subscriptions)
                subscription.Dispose();

            subscriptions.Clear();
        }

        public void Dispose () {
            Unsubscribe(_GameSubscriptions);
            Unsubscribe(_LevelSubscriptions);
        }
    }
}
