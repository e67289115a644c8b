/*
 * Shows a battery gauge on the HUD that fades, pulses red and changes size according to the
 * device's power state. Mobile.GetPowerInfo turns the platform's PowerStatus flags and figures
 * into a PowerInfo snapshot. BatteryIndicator.RefreshStatus takes such a snapshot, broadcasts
 * charging changes on the game's event bus and sets targets one second ahead on three time-keyed
 * curves. Draw samples those curves at the current time each frame. Refreshes come from a polling
 * scheduler task and from the platform's power-change event, which is queued onto the game
 * scheduler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Squared.Game;
using Microsoft.Xna.Framework.Graphics;
using Squared.Util;
using Squared.Task;
using Squared.Util.Event;
using Microsoft.Xna.Framework.GamerServices;
using Labyrinth.Render;

namespace Labyrinth.Framework {
    public static class Mobile {
        /// <summary>
        /// Reads the charge flags once and tests each bit on its own, so a status can be both low
        /// and charging. HasBattery is true unless the NoSystemBattery bit is set.
        /// </summary>
        public static PowerInfo GetPowerInfo () {
            var status = PowerStatus.BatteryChargeStatus;
            return new PowerInfo {
                HasBattery = (status & BatteryChargeStatus.NoSystemBattery) != BatteryChargeStatus.NoSystemBattery,
                IsCharging = (status & BatteryChargeStatus.Charging) == BatteryChargeStatus.Charging,
                IsLow = (status & BatteryChargeStatus.Low) == BatteryChargeStatus.Low,
                IsCritical = (status & BatteryChargeStatus.Critical) == BatteryChargeStatus.Critical,
                FullLifetime = PowerStatus.BatteryFullLifetime,
                PercentRemaining = PowerStatus.BatteryLifePercent,
                TimeRemaining = PowerStatus.BatteryLifeRemaining,
                LineStatus = PowerStatus.PowerLineStatus
            };
        }
    }

    public class BatteryIndicator :
        DrawableGameComponent,
        IEventSource {
        public static Constant<float> FullScale = 0.66f;
        public static Constant<float> LowScale = 1.0f;
        public static Constant<float> HighBatteryOpacity = 0.3f;
        public static Constant<float> LowBatteryOpacity = 0.6f;
        public static Constant<float> CriticalBatteryOpacity = 0.9f;
        public static Constant<float> PluggedInOpacity = 0.05f;
        public static Constant<float> PausedMultiplier = 2.0f;
        public static Constant<float> LowPowerThreshold = 0.35f;
        public static Constant<float> CriticalPowerThreshold = 0.15f;

        /// <summary>
        /// Last snapshot accepted by RefreshStatus. It keeps its default, with HasBattery false,
        /// until a reading with a battery arrives, so Draw skips drawing until then.
        /// </summary>
        protected PowerInfo _Status;
        protected IFuture _UpdateFuture;
        /// <summary>
        /// Divisor for time in the pulse, set from 1 at empty to 6 at full charge.
        /// </summary>
        protected float _PulseRate;
        /// <summary>
        /// Makes the first battery reading broadcast the charging state even when it matches the
        /// default.
        /// </summary>
        protected bool _FirstUpdate = true;
        protected Curve<float> _PulseOpacity = new Curve<float>();
        protected Curve<float> _Opacity = new Curve<float>();
        protected Curve<float> _Percentage = new Curve<float>();

        public BatteryIndicator (Game game)
            : base(game) {

            PowerStatus.PowerStateChanged += PowerStatus_PowerStateChanged;

            // All three curves share one linear interpolator, so values move in a straight line
            // between points.
            _Percentage.Interpolator = _PulseOpacity.Interpolator = _Opacity.Interpolator = new Interpolator<float>(Interpolators<float>.Linear);
            // Points at time zero start the gauge invisible and full, so the first refresh fades
            // it in.
            _Opacity[0] = 0.0f;
            _PulseOpacity[0] = 0.0f;
            _Percentage[0] = 1.0f;

            // Takes a reading immediately, so the gauge is set before the polling task's first
            // step.
            RefreshStatus();
            // RunWhileFutureLives ties the polling task to _UpdateFuture, which Dispose releases.
            _UpdateFuture = Game.Scheduler.Start(PowerStatusUpdateTask(), TaskExecutionPolicy.RunWhileFutureLives);
        }

        void PowerStatus_PowerStateChanged (object sender, EventArgs e) {
            // Queueing runs the refresh on the game scheduler, so the curves and status are not
            // changed from within the platform event.
            Game.Scheduler.QueueWorkItem(RefreshStatus);
        }

        /// <summary>
        /// Hides the base property to return the concrete Labyrinth.Game, whose HUD images,
        /// settings and scheduler this class uses.
        /// </summary>
        public new Labyrinth.Game Game {
            get {
                return (Game)base.Game;
            }
        }

        public PowerInfo Status {
            get {
                return _Status;
            }
        }

        public override void Draw (GameTime gameTime) {
            const string backgroundName = "battery_background";
            const string fillName = "battery_fill";

            base.Draw(gameTime);

            if (!_Status.HasBattery)
                return;

            var backgroundRef = Game.HUDImages[backgroundName];
            var backgroundSize = backgroundRef.Size.ToVec2();
            var fillRef = Game.HUDImages[fillName];
            var fillSize = fillRef.Size.ToVec2();

            var scale = Game.Settings.HUDSize;
            var time = (float)Time.Seconds;
            var percentage = _Percentage[time];
            // The gauge grows as charge drops. percentage*1.2-0.1 maps 1/12..11/12 onto 0..1, so
            // at 0.5 the factor is Lerp(1.0, 0.66, 0.5) = 0.83 of HUDSize. Below about 8% it is
            // the full 1.0, and above about 92% it is 0.66.
            scale *= MathHelper.Lerp(LowScale, FullScale, MathHelper.Clamp(percentage * 1.2f - 0.1f, 0, 1));
            // Right-aligns the scaled background inside the HUD margin, which is measured as a
            // fraction of the viewport on both axes.
            var position = new Vector2(
                Game.ViewportWidth * (1f - Game.Settings.HUDDistanceFromEdge) - (backgroundSize.X * scale), 
                Game.ViewportHeight * Game.Settings.HUDDistanceFromEdge
            );

            var opacity = _Opacity[time];

            if (Game.Paused) {
                opacity = MathHelper.Clamp(opacity * PausedMultiplier, 0, 1);
            }

            var pulseRate = _PulseRate;
            // A zero rate would divide by zero in time / pulseRate, so any non-positive rate
            // becomes 999, far slower than the 1 to 6 that RefreshStatus produces.
            if (pulseRate <= 0)
                pulseRate = 999;
            var pulse = _PulseOpacity[time] * Arithmetic.Pulse(time / pulseRate, 0, 1);

            if (Game.Paused) {
                pulse *= PausedMultiplier;
            }

            // A gauge at zero opacity, such as the hidden over-100 percent state, draws nothing
            // even while pulsing.
            if (opacity <= 0)
                return;

            using (var bb = Game.BeginBitmapBatch(false, 4020, BlendModes.AlphaPremultiplied)) {
                var bitmap = new BitmapDrawCall(
                    backgroundRef.Texture, position, backgroundRef.TextureRegion, Color.White, scale
                );
                // Red takes the larger of opacity and pulse while green and blue drop by the
                // pulse, so a pulse tints the gauge red. For example, opacity 0.6 and pulse 0.3
                // give (0.6, 0.3, 0.3, 0.6).
                bitmap.Color = new Color(Math.Max(opacity, pulse), opacity - pulse, opacity - pulse, opacity);

                bb.Add(bitmap);

                // Reuses the background call for the fill, keeping its colour and scale. Region
                // coordinates are fractions of the texture, so a 40-pixel fill at 33% keeps
                // Ceiling(13.2) = 14 pixels.
                bitmap.Texture = fillRef.Texture;
                // Assume the fill is always anchored to the top-left corner
                bitmap.Position += new Vector2(7f, 8f) * scale;
                // Scale the width of the fill proportional to the percentage
                bitmap.TextureRegion = new Bounds(
                    fillRef.TextureRegion.TopLeft, 
                    fillRef.TextureRegion.TopLeft + new Vector2(
                        (float)Math.Ceiling(fillSize.X * percentage) / fillRef.Texture.Width, 
                        fillSize.Y / fillRef.Texture.Height
                    )
                );

                bitmap.SortKey = 1;
                bb.Add(bitmap);
            }
        }

        /// <summary>
        /// Without a battery it returns before touching the curves, the status or _FirstUpdate, so
        /// the previous state stays in place.
        /// </summary>
        protected void RefreshStatus () {
            var newStatus = Mobile.GetPowerInfo();
            if (!newStatus.HasBattery)
                return;

            if (
                (newStatus.IsCharging != _Status.IsCharging) ||
                _FirstUpdate
            ) {
                Game.EventBus.Broadcast(this, "IsChargingChanged", newStatus.IsCharging);
            }

            const float duration = 1f;
            var startTime = (float)Time.Seconds;
            var endTime = startTime + duration;

            // Each curve is clamped to the window starting now and then given its new target at
            // endTime, one second later, which Draw interpolates toward.
            _Opacity.Clamp(startTime, endTime);
            _PulseOpacity.Clamp(startTime, endTime);
            _Percentage.Clamp(startTime, endTime);

            // An unknown percentage counts as 100, that is, 1.0.
            var percentage = newStatus.PercentRemaining.GetValueOrDefault(100) / 100f;

            // Charging takes priority over low charge. Otherwise 30% gives 0.30 ≤ 0.35, which
            // picks opacity 0.6 with a 0.3 pulse, and 10% picks the critical 0.9.
            if (newStatus.IsCharging) {
                _Opacity[endTime] = PluggedInOpacity;
                _PulseOpacity[endTime] = 0f;
            } else if (percentage <= CriticalPowerThreshold) {
                _Opacity[endTime] = CriticalBatteryOpacity;
                _PulseOpacity[endTime] = 0.3f;
            } else if (percentage <= LowPowerThreshold) {
                _Opacity[endTime] = LowBatteryOpacity;
                _PulseOpacity[endTime] = 0.3f;
            } else if (percentage <= 1) {
                _Opacity[endTime] = HighBatteryOpacity;
                _PulseOpacity[endTime] = 0.0f;
            } else {
                // A reading above 100 percent fades the gauge to zero opacity, which makes Draw
                // skip it.
                _Opacity[endTime] = 0.0f;
                _PulseOpacity[endTime] = 0.0f;
            }

            // The clamp comes after the branch, so the over-100 case still hides the gauge while
            // the fill uses 1.0.
            percentage = MathHelper.Clamp(percentage, 0f, 1f);
            _Percentage[endTime] = percentage;
            // The pulse divisor grows with charge: 10% gives 1.5 and a full battery gives 6.
            _PulseRate = 1 + (percentage * 5);

            _Status = newStatus;
            _FirstUpdate = false;
        }

        protected IEnumerator<object> PowerStatusUpdateTask () {
            // Loops until the task is stopped through _UpdateFuture, reusing one Sleep between
            // refreshes.
            var sleep = new Sleep(60);
            while (true) { 
                RefreshStatus();

                yield return sleep;
            }
        }

        string IEventSource.CategoryName {
            get {
                return "Power";
            }
        }

        protected override void Dispose (bool disposing) {
            // Disposing the future ends the polling task. Removing the handler stops the static
            // PowerStateChanged event from holding this component and queueing refreshes after
            // disposal.
            _UpdateFuture.Dispose();
            PowerStatus.PowerStateChanged -= PowerStatus_PowerStateChanged;

            base.Dispose(disposing);
        }
    }
}
