/*
 * A collectible experience orb placed from level data. Until it is taken, it owns a 16x16 trigger
 * region. When the player stored as Players.Aram enters that region, the orb grants Value
 * experience, records the pickup tick and creates a particle group keyed by GroupID that pulls its
 * particles toward that player. Update keeps spawning rings on a spinning, pulsing circle, and
 * Draw adds two pulsing rings. Both stop once the fade alpha, which falls from 1 to 0 over about
 * two thirds of a second after pickup, reaches zero. AcquiredWhen is marked as game state, so a
 * restored orb that was already taken gets no trigger in Initialize.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Labyrinth.Render;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth {
    public class ExperienceOrb : RuntimeEntity, IDisposable {
        public readonly LevelExperienceOrb LevelExperienceOrb;
        public Color Color = new Color(0.1f, 0.75f, 0.1f, 0.8f);
        public int Value = 50;
        public int GroupID;
        private RuntimeRegion TriggerRegion;
        public static int NextGroupID = 1;
        [IsGameState]
        public long? AcquiredWhen = null;

        public ExperienceOrb (RuntimeLevel level, LevelExperienceOrb orb) 
            : base(level) {
            LevelExperienceOrb = orb;
            
            // Interlocked.Increment returns the new value, so the first orb gets 2. Each orb gets
            // a distinct key into Game.ParticleGroups, even when orbs are built on several
            // threads.
            GroupID = Interlocked.Increment(ref NextGroupID);

            AllowSleep = true;
            AllowWake = true;
        }

        protected override Vector2 GetLevelAnchor () {
            return LevelExperienceOrb.Anchor;
        }

        public override void Initialize () {
            base.Initialize();

            if (!Acquired) {
                // Box extends 8 units each way from Position as it is at Initialize; the region
                // does not follow the orb afterward.
                TriggerRegion = new RuntimeRegion(RuntimeLevel, new Squared.Game.Bounds(Position - new Vector2(8, 8), Position + new Vector2(8, 8)));
                RuntimeLevel.Regions.Add(TriggerRegion);
                EventBus.Subscribe(TriggerRegion, "Enter", OnEnter);
            }
        }

        public override void Dispose () {
            Game.ParticleGroups.Remove(GroupID);

            base.Dispose();
        }

        protected void OnEnter (EventInfo e) {
            if (Acquired)
                return;

            // Compared by reference, so only that exact player instance triggers the pickup; any
            // other entity entering is ignored.
            if (e.Arguments == RuntimeLevel.Players.Aram) {
                Acquired = true;
                Game.Aram.GainExperience(Value);
                // Replaces any group under this ID. The attractor is the player's position at the
                // moment of pickup.
                Game.ParticleGroups[GroupID] = new ParticleGroup { AttractorLocation = Game.Aram.Position, AttractorStrength = 1.0f };
            }
        }

        protected float GetFadeAlpha () {
            if (!Acquired)
                return 1.0f;

            // Elapsed ticks since pickup are converted to seconds, multiplied by 1.5 and clamped
            // to 0..1. After 0.2 s alpha is 0.7; from about 0.667 s on it is 0, which stops Draw
            // and Update.
            return 1.0f - (MathHelper.Clamp((LocalTime.Ticks - AcquiredWhen.Value) / (float)TimeSpan.TicksPerSecond * 1.5f, 0.0f, 1.0f));
        }

        protected bool Acquired {
            get {
                return AcquiredWhen != null;
            }
            set {
                if (value)
                    AcquiredWhen = LocalTime.Ticks;
                else
                    AcquiredWhen = null;

                // Once taken, the orb is no longer allowed to wake.
                AllowWake = AcquiredWhen == null;
            }
        }

        public override void Draw (DrawFlags flags) {
            float alpha = GetFadeAlpha();
            if (alpha <= 0)
                return;

            base.Draw(flags);

            float time = (float)Time.Seconds;

            using (var bb = Game.BeginBitmapBatch(true, 300, BlendModes.AlphaPremultiplied)) {
                var call = new BitmapDrawCall(
                    Game.ParticleImages["ring"].Texture, Position
                ) {
                    Origin = new Vector2(0.5f, 0.5f),
                    MultiplyColor = new Color(Color, 0.75f * alpha).Premultiply()
                };
                // Subtracting alpha raises the scale by up to 1 as the orb fades, so the ring
                // widens while it fades out.
                call.ScaleF = Arithmetic.Pulse(time, 1.3f, 1.35f) - (alpha);
                bb.Add(call);
                // A second, fainter ring is drawn from the same call with a wider pulse range.
                call.MultiplyColor = new Color(Color, 0.25f * alpha).Premultiply();
                call.ScaleF = Arithmetic.Pulse(time, 1.3f, 1.6f) - (alpha);
                bb.Add(call);
            }
        }

        public override void Update () {
            float alpha = GetFadeAlpha();
            if (alpha <= 0)
                return;

            base.Update();

            float overallRotation = (float)Time.Seconds * 3.0f;
            const float quadrantRotation = (float)Math.PI / 2.0f;
            const float orbRadius = 24.0f;
            // The frame count picks one of four quarter-turn offsets, so consecutive frames spawn
            // at points 90 degrees apart on a circle spinning at 3 radians per second.
            int quadrantIndex = (int)(Game.TotalFrames % 4);
            overallRotation += quadrantRotation * quadrantIndex;
            // Each quadrant's pulse is shifted by one second of phase, so the four points breathe
            // in and out at different moments around the 24-unit base radius.
            float radius = orbRadius + Arithmetic.Pulse((float)Time.Seconds + quadrantIndex, -12, 4);
            Vector2 orbPosition = new Vector2(
                (float)Math.Cos(overallRotation) * radius,
                (float)Math.Sin(overallRotation) * radius
            );
            orbPosition = Position + orbPosition;
            // Spawn opacity scales with alpha, so the trail fades along with the orb after pickup.
            Game.SpawnRing(orbPosition, Color, alpha * 0.1f, GroupID);
        }
    }
}
