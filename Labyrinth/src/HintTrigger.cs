/*
 * Shows a passive hint message while Aram is inside a named level zone and hides it when he
 * leaves. The constructor subscribes EventListener to the zone's events. An Enter event opens the
 * message through OpenMessage, unless the last opening was within ReactivationTimeout seconds, and
 * a Leave event closes it. Dispose closes any open message and drops the subscription.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Game;
using Squared.Task;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth
{
    public class HintTrigger : IDisposable
    {
        public static Constant<float> ReactivationTimeout = 5;

        public readonly string StringName;
        public readonly string ZoneName;
        public readonly RuntimeLevel RuntimeLevel;

        protected Message _ActiveMessage;
        
        private EventSubscription? _Subscription;
        protected long? _LastActivated = null;

        public Vector2? Alignment = null;

        public HintTrigger (RuntimeLevel runtimeLevel, string zoneName, string stringName, Vector2? alignment = null)
        {
            RuntimeLevel = runtimeLevel;
            ZoneName = zoneName;
            StringName = stringName;
            Alignment = alignment;

            // If the level has no object of this name, no subscription is made and the trigger
            // never reacts.
            var region = runtimeLevel[zoneName];
            if (region != null)
                _Subscription = runtimeLevel.EventBus.Subscribe(region, null, EventListener);
        }

        public void Dispose ()
        {
            CloseMessage();
            if (_Subscription.HasValue)
                _Subscription.Value.Dispose();
        }

        public void OpenMessage ()
        {
            // Closing first means this trigger shows at most one message at a time.
            CloseMessage();

            if (!RuntimeLevel.Game.Settings.EnableHints)
                return;

            var game = RuntimeLevel.Game;
            var str = game.GetString(StringName);
            if (str == null)
                return;

            if (str.Pages.Length > 1)
                _ActiveMessage = new Message(game, str.Pages, MessageStyle.Passive);
            else
                _ActiveMessage = new Message(game, str.Text, MessageStyle.Passive);

            _ActiveMessage.HideWhenPaused = true;
            _ActiveMessage.Alignment = Alignment ?? new Vector2(0.5f, 0.17f);

            game.Components.Add(_ActiveMessage);
        }

        public void CloseMessage ()
        {
            if (_ActiveMessage != null)
            {
                _ActiveMessage.FadeOut();
                _ActiveMessage = null;
            }
        }

        protected void EventListener (EventInfo e)
        {
            // Other entities entering or leaving the zone are ignored.
            if (!(e.Arguments is Aram))
                return;

            switch (e.Type)
            {
                case "Enter":
                    var now = RuntimeLevel.LocalTime.Ticks;

                    // If the message last opened at 10 s, an entry at 14 s or at exactly 15 s is
                    // ignored and does not refresh the time, so only an entry after 15 s opens it
                    // again.
                    if (
                        _LastActivated.HasValue && 
                        ((now - _LastActivated.Value) <= TimeSpan.FromSeconds(ReactivationTimeout).Ticks)
                    )
                        return;
                    _LastActivated = now;
                    OpenMessage();
                    break;
                case "Leave":
                    CloseMessage();
                    break;
            }
        }
    }
}
