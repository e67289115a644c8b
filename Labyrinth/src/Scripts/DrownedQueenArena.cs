/*
 * Scripts the Drowned Queen boss arena as a RuntimeLevel. OnLevelLoad collects the sluice tiles,
 * prepares their water, wires the zone-enter handlers and restores barrier state from the
 * IsGameState flags. The zone handlers then start intro coroutines that lock and unlock barriers
 * around dialogues; the fight intro ends by setting FightStarted. From then on, Update advances
 * two timed attacks. SummonTidalWave and SummonSluiceAttack start them by recording a start tick
 * and returning a SignalFuture, which the update code completes and broadcasts once every phase
 * has elapsed. Draw shows the boss health HUD only after the fight starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Squared.Task;
using Squared.Game;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Labyrinth.Framework;
using System.Xml.Serialization;
using Labyrinth.Monsters;

namespace Labyrinth.Scripts {
    public class DrownedQueenArena : RuntimeLevel {
        /// <summary>
        /// Tidal wave phase lengths in seconds, as read by UpdateTidalWave: ramp-up, hold,
        /// ramp-down, then a cooldown at zero intensity. One wave lasts 8 + 1.5 + 1 + 3 = 13.5 s
        /// before its future completes.
        /// </summary>
        public static Constant<float> TidalWaveRampUpDuration = 8.0f;
        public static Constant<float> TidalWaveHoldDuration = 1.5f;
        public static Constant<float> TidalWaveRampDownDuration = 1.0f;
        public static Constant<float> TidalWaveCooldown = 3.0f;
        /// <summary>
        /// Water depth is lerped between these by intensity, so intensity 0.5 gives a depth of 256.
        /// </summary>
        public static Constant<float> TidalWaveHeightMin = 0;
        public static Constant<float> TidalWaveHeightMax = 512;

        /// <summary>
        /// Used by CreateSluiceWater: each sluice's water is inset 16 on both sides, starts 74
        /// toward negative Y from the tile's bottom edge and ends 460 beyond it.
        /// </summary>
        public static Constant<float> SluiceWaterMarginX = 16;
        public static Constant<float> SluiceWaterMarginY = 74;
        public static Constant<float> SluiceWaterHeight = 460;
        /// <summary>
        /// Chance that RandomizeSluices opens a given sluice. Each sluice is rolled independently,
        /// so any number of them, including none, may open.
        /// </summary>
        public static Constant<float> SluiceOpenProbability = 0.5f;

        /// <summary>
        /// Sluice attack phases in seconds, read by UpdateSluiceAttack: 6 + 4 + 0.75 + 3 = 13.75 s
        /// per attack. The tick damage is dealt on every Update in which flowing water overlaps
        /// Aram, not once per second.
        /// </summary>
        public static Constant<float> SluiceAttackRampUpDuration = 6.0f;
        public static Constant<float> SluiceAttackHoldDuration = 4.0f;
        public static Constant<float> SluiceAttackRampDownDuration = 0.75f;
        public static Constant<float> SluiceAttackCooldown = 3.0f;
        public static Constant<float> SluiceAttackTickDamage = 30;

        public DrownedQueen DrownedQueen;

        /// <summary>
        /// FightStarted and ShownBossIntro are checked in OnLevelLoad to re-apply which barriers
        /// are solid or removed.
        /// </summary>
        [IsGameState]
        public bool FightStarted { get; set; }
        /// <summary>
        /// Tick at which the fight began; Draw grows the boss HUD from it.
        /// </summary>
        [IsGameState]
        protected long FightStartedWhen;

        [IsGameState]
        public bool ShownAreaIntro { get; set; }
        [IsGameState]
        public bool ShownBossIntro { get; set; }
        public bool ShownFightIntro { get; set; }
        public bool ShownWhyReturn { get; set; }
        /// <summary>
        /// Set when the fight intro closes the gate. While it has a value, Update animates the gate
        /// tiles from the elapsed time.
        /// </summary>
        [IsGameState]
        protected long? GateClosedWhen = null;

        /// <summary>
        /// A non-null start tick marks a wave in progress. The future is the one SummonTidalWave
        /// returned, and UpdateTidalWave completes and clears it.
        /// </summary>
        protected SignalFuture _TidalWaveFuture = null;
        protected long? _TidalWaveStartedWhen = null;

        /// <summary>
        /// Stays 0 until the first ramp-up update of a sluice attack randomizes which sluices open,
        /// then becomes 1. SummonSluiceAttack resets it so each attack rolls only once.
        /// </summary>
        protected int _SluiceStatus = 0;
        protected SignalFuture _SluiceAttackFuture = null;
        protected long? _SluiceAttackStartedWhen = null;

        /// <summary>
        /// Per-sluice state: the tile whose Variation shows how far it is open, the fluid
        /// description built on load, the runtime fluid that exists only while water flows, and
        /// whether the current attack opened it.
        /// </summary>
        private class Sluice {
            public RuntimeTile Tile;
            public LevelFallingFluid LevelFluid;
            public RuntimeFallingFluid RuntimeFluid;
            public bool IsOpen;
        }

        /// <summary>
        /// Looping audio for the two attacks, created in OnLevelLoad against emitter objects in the
        /// level.
        /// </summary>
        protected LoopingCue _TidalWaveLoop;
        protected LoopingCue _SluiceAttackLoop;

        private List<Sluice> Sluices = new List<Sluice>();

        public DrownedQueenArena (Game game, Level level)
            : base(game, level) {
        }

        /// <summary>
        /// The cues are created in OnLevelLoad, which a level rendered in batch mode never runs.
        /// </summary>
        public override void Dispose () {
            base.Dispose();

            _TidalWaveLoop?.Dispose();
            _SluiceAttackLoop?.Dispose();

            // Runtime fluids that this script created in UpdateSluices are disposed here, then the
            // list is emptied.
            foreach (var sluice in Sluices) {
                if (sluice.RuntimeFluid != null)
                    sluice.RuntimeFluid.Dispose();
            }
            Sluices.Clear();
        }

        protected override void OnPlayBGM () {
            // FightStarted selects the track, so calling this again after the fight intro sets the
            // flag switches to the combat music.
            if (FightStarted)
                Game.Audio.PlayCue("Music", "Drowned Queen Combat");
            else
                Game.Audio.PlayCue("Music", "Drowned Queen Introduction");
        }

        /// <summary>
        /// Both helpers cast the named object to IRuntimeGeometry, so the name must resolve to
        /// geometry.
        /// </summary>
        protected void SetRaceFilter (string objectName, string filter) {
            var obj = this[objectName] as IRuntimeGeometry;
            obj.RaceFilter = filter;
        }

        protected void SetSolid (string objectName, bool isSolid) {
            var obj = this[objectName] as IRuntimeGeometry;
            obj.Solid = isSolid;
        }

        public override void OnLevelLoad (RuntimeLevel oldLevel) {
            base.OnLevelLoad(oldLevel);

            // Any named tile whose name contains "Sluice" becomes a sluice. This has to run before
            // CreateSluiceWater, which iterates the collected list.
            foreach (var kvp in Level.NamedTiles) {
                if (kvp.Key.Contains("Sluice")) {
                    Sluices.Add(new Sluice {
                        Tile = kvp.Value.RuntimeTile
                    });
                }
            }

            CreateSluiceWater();
            // On a fresh arena DrownedQueen has not been looked up yet. CloseSluices therefore
            // only resets the tile variations and skips its broadcast.
            CloseSluices();

            DrownedQueen = this["DrownedQueen"] as DrownedQueen;

            SubscribeToObject("IntroductionZone", "Enter", IntroductionZone_Enter);
            SubscribeToObject("PedestalZone", "Enter", PedestalZone_Enter);
            SubscribeToObject("ExitZone", "Enter", ExitZone_Enter);
            SubscribeToObject("LeftSideZone", "Enter", LeftSideZone_Enter);
            SubscribeToObject("CenterPlatformZone", "Enter", CenterPlatformZone_Enter);
            SubscribeToObject("RightSideZone", "Enter", RightSideZone_Enter);
            SubscribeToObject("ReturnToAqueducts", "Enter", ReturnToAqueducts_Enter);

            SubscribeToObject("DrownedQueen", "Defeated", Victory);

            // Baseline state for a first visit: the side barriers and the exit block start
            // non-solid. The flag checks below then re-apply what earlier progress changed.
            SetSolid("PlatformLeftBarrier", false);
            SetSolid("PlatformRightBarrier", false);
            SetSolid("ExitBlock", false);

            SetRaceFilter("QueenPlatform1", "Boss");
            SetRaceFilter("QueenPlatform2", "Boss");

            SetRaceFilter("PlatformLeftBarrier", "Human");
            SetRaceFilter("PlatformRightBarrier", "Human");

            SetRaceFilter("InitialBarrier", "Human");

            Players.Kimiya.EnableTalk = false;

            // The two checks are independent. A started fight locks the exit and drops the initial
            // barrier; a shown boss intro locks the exit and drops the platform barriers. After
            // the fight has started, both apply.
            if (FightStarted) {
                SetSolid("ExitBlock", true);
                RemoveObject(this["InitialBarrier"]);
            } if (ShownBossIntro) {
                SetSolid("ExitBlock", true);

                RemoveObject(this["PlatformLeftBarrier"]);
                RemoveObject(this["PlatformRightBarrier"]);
            }

            // The sluice loop emits from SluiceRegion, and the wave loop from BelowWater, the
            // fluid whose depth the tidal wave drives.
            _SluiceAttackLoop = new LoopingCue(Game.Audio, this["SluiceRegion"] as IAudioEmitter, "Loops", "Sluice Attack");
            _TidalWaveLoop = new LoopingCue(Game.Audio, this["BelowWater"] as IAudioEmitter, "Loops", "Tidal Wave");
        }

        public override void OnLevelUnload (RuntimeLevel newLevel) {
            base.OnLevelUnload(newLevel);
        }

        protected IEnumerator<object> DrownedQueenAreaIntro () {
            // Lock off the exit until the conversation is over.
            SetSolid("ExitBlock", true);

            var dialogue = Game.OpenDialogueBox("DrownedQueen_AreaIntro");

            // The coroutine resumes only when the dialogue closes, through the future that OnClose
            // completes.
            var f = new SignalFuture();
            dialogue.Alignment = new Vector2(0.5f, 0.05f);
            dialogue.OnClose = () => f.Complete();

            yield return f;

            // Once the conversation ends, both the initial barrier and the exit are unlocked
            // again.
            SetSolid("InitialBarrier", false);
            SetSolid("ExitBlock", false);
        }

        protected IEnumerator<object> DrownedQueenBossIntro () {
            // Barriers close while the camera looks at the boss. After the dialogue they are
            // removed outright rather than made non-solid.
            SetSolid("PlatformLeftBarrier", true);
            SetSolid("PlatformRightBarrier", true);
            SetSolid("ExitBlock", true);

            var peek = new LookAtCameraController(new Vector2(408, -72), 0.5f, 99999, 0.0f);
            Game.CameraStack.Add(peek);

            var dialogue = Game.OpenDialogueBox("DrownedQueen_BossIntro");

            var f = new SignalFuture();
            dialogue.Alignment = new Vector2(0.5f, 0.05f);
            dialogue.OnClose = () => f.Complete();

            yield return f;

            // The peek controller is swapped for one aimed at the same point with different timing
            // arguments.
            Game.CameraStack.Remove(peek);
            peek = new LookAtCameraController(new Vector2(408, -72), 0.0f, 0.1f, 0.5f);
            Game.CameraStack.Add(peek);

            RemoveObject(this["PlatformLeftBarrier"]);
            RemoveObject(this["PlatformRightBarrier"]);
        }

        protected IEnumerator<object> DrownedQueenFightIntro () {
            // Closing the initial barrier and stamping GateClosedWhen starts the gate animation,
            // which Update plays from this tick.
            SetSolid("InitialBarrier", true);
            GateClosedWhen = LocalTime.Ticks;

            var peek = new LookAtCameraController(new Vector2(360, -64), 1.5f, 99999, 0.0f);
            Game.CameraStack.Add(peek);

            var dialogue = Game.OpenDialogueBox("DrownedQueen_FightIntro");

            var f = new SignalFuture();
            dialogue.Alignment = new Vector2(0.5f, 0.05f);
            dialogue.OnClose = () => f.Complete();

            yield return f;

            Game.CameraStack.Remove(peek);
            peek = new LookAtCameraController(new Vector2(360, -64), 0.0f, 0.1f, 0.4f);
            Game.CameraStack.Add(peek);

            // The start tick is set before FightStarted, because Draw's HUD growth and Update's
            // attacks key off the flag. OnPlayBGM runs after the flag is set, so it picks the
            // combat track.
            FightStartedWhen = LocalTime.Ticks;
            FightStarted = true;
            DrownedQueen.GoHostile();

            RemoveObject(this["InitialBarrier"]);

            OnPlayBGM();
        }

        protected void Victory (Squared.Util.Event.EventInfo e) {
            // The victory sequence runs while the game is paused, so it must be started with
            // RunWhilePaused.
            Game.Scheduler.Start(VictoryTask(), TaskExecutionPolicy.RunWhilePaused);
        }

        protected IEnumerator<object> VictoryTask () {
            // The pause is held for the whole sequence and released when the using block exits
            // after the fade-in.
            using (Game.Pause()) {
                Game.Audio.PlayCue("Music", "Title Screen");

                var fadeOut = Game.FadeScreen(
                    Color.TransparentBlack, Color.Black, 4
                ).WaitForEnd(Game.Scheduler);

                yield return fadeOut;

                yield return Game.ShowMessage(
                    "Thanks for playing!", MessageStyle.AutoClose | MessageStyle.Passive
                );

                yield return new Sleep(1f);

                yield return new Start(
                    Game.ShowTitleScreen(), TaskExecutionPolicy.RunWhilePaused
                );

                var fadeIn = Game.FadeScreen(
                    Color.Black, Color.TransparentBlack, 1
                ).WaitForEnd(Game.Scheduler);

                yield return fadeIn;
            }
        }

        /// <summary>
        /// True when the zone's bounds overlap Kimiya's. The zone handlers use it to skip
        /// teleporting Kimiya when Kimiya is already in that zone.
        /// </summary>
        protected bool IsKimiyaInside (object o) {
            var ihb = (o as IHasBounds);
            return ihb.Bounds.Intersects(Players.Kimiya.Bounds);
        }

        protected void TeleportKimiyaTo (string nodeName) {
            // The node name must resolve to a LevelNode; Kimiya is moved to its anchor.
            var ln = this[nodeName] as LevelNode;
            Players.Kimiya.Teleport(ln.Anchor);
        }

        protected void SetWaterDirection (int direction) {
            var rff = this["BelowWater"] as RuntimeFluid;
            // Keeps the magnitude of the flow speed and takes only the sign of direction. For
            // example, -5 makes the flow negative, and 0 makes the speed 0.
            rff.LevelGeometry.FlowSpeed = Math.Abs(rff.LevelGeometry.FlowSpeed) * Math.Sign(direction);
        }

        protected void SetWaterDepth (float depth) {
            var rff = this["BelowWater"] as RuntimeFluid;
            // Horizontal flow is enabled only while there is water, so a depth of 0 also turns it
            // off.
            rff.LevelGeometry.FlowHorizontally = depth > 0;
            rff.Depth = depth;
        }

        protected void SetGateCloseStatus (float status) {
            // Update passes elapsed seconds times 3, so after 2/3 s the status reaches 2 and the
            // tiles stay at their last frame.
            if (status >= 2f)
                return;

            var left = this["ExitGateLower"] as RuntimeTile;
            var right = this["ExitGateUpper"] as RuntimeTile;

            // Maps status 0..1 to frames 4 down to 1. Status 0 gives 4, 1/3 gives 3, and 0.5 gives
            // Math.Round(2.5) = 2 (rounding to even). Anything from 1 up to 2 clamps to frame 1.
            var whole = (int)Math.Round(MathHelper.Lerp(4f, 1f, MathHelper.Clamp(status, 0f, 1f)));

            left.TileId = string.Format("mg_gates_left_{0}", whole);
            right.TileId = string.Format("mg_gates_left_half_{0}", whole);
        }

        protected void IntroductionZone_Enter (Squared.Util.Event.EventInfo e) {
            // Each intro handler reacts only to Aram and sets its flag before starting the
            // coroutine, so re-entering the zone while the coroutine runs does not start it twice.
            if (e.Arguments is Aram && !ShownAreaIntro) {
                ShownAreaIntro = true;
                Game.Scheduler.Start(DrownedQueenAreaIntro(), TaskExecutionPolicy.RunWhilePaused);
            }
        }

        protected void PedestalZone_Enter (Squared.Util.Event.EventInfo e) {
            if (e.Arguments is Aram && !ShownBossIntro) {
                ShownBossIntro = true;
                Game.Scheduler.Start(DrownedQueenBossIntro(), TaskExecutionPolicy.RunWhilePaused);
            }
        }

        protected void ExitZone_Enter (Squared.Util.Event.EventInfo e) {
            // The fight intro requires the boss intro to have been shown, and it cannot start
            // again once the fight has begun.
            if (e.Arguments is Aram && ShownBossIntro && !ShownFightIntro && !FightStarted) {
                ShownFightIntro = true;
                Game.Scheduler.Start(DrownedQueenFightIntro(), TaskExecutionPolicy.RunWhilePaused);
            }
        }

        protected void CenterPlatformZone_Enter (Squared.Util.Event.EventInfo e) {
            if (
                (e.Arguments is Aram) &&
                !IsKimiyaInside(e.Source)
            ) {
                var ihb = e.Source as IHasBounds;
                // If Aram is right of the zone's center, Kimiya goes to the right node. At the
                // center or left of it, Kimiya goes to the left node.
                if (Players.Aram.Position.X > ihb.Bounds.Center.X) {
                    TeleportKimiyaTo("PlatformRightKimiya");
                } else {
                    TeleportKimiyaTo("PlatformLeftKimiya");
                }
            }
        }

        protected void LeftSideZone_Enter (Squared.Util.Event.EventInfo e) {
            if (
                (e.Arguments is Aram) && 
                !IsKimiyaInside(e.Source)
            ) {
                TeleportKimiyaTo("LeftSideKimiya");
            }
        }

        protected void RightSideZone_Enter (Squared.Util.Event.EventInfo e) {
            if (
                (e.Arguments is Aram) &&
                !IsKimiyaInside(e.Source)
            ) {
                TeleportKimiyaTo("RightSideKimiya");
            }
        }

        protected void ReturnToAqueducts_Enter (Squared.Util.Event.EventInfo e) {
            // Shown at most once per arena instance. ShownWhyReturn is not marked IsGameState.
            if (e.Arguments is Aram && !ShownWhyReturn) {
                ShownWhyReturn = true;
                Game.ShowDialogue("DrownedQueen_WhyReturn");
            }
        }

        public override void Update (Camera camera) {
            base.Update(camera);

            // Once started, the gate animation is recomputed every update, and SetGateCloseStatus
            // ignores any status from 2 up.
            if (GateClosedWhen.HasValue) {
                var gateAnimationTimeSeconds = (float)TimeSpan.FromTicks(LocalTime.Ticks - GateClosedWhen.Value).TotalSeconds;
                SetGateCloseStatus(gateAnimationTimeSeconds * 3f);
            }

            // Attacks advance only during the fight. When no attack has been started, each update
            // method stops its loop, and the wave method also resets the depth to 0.
            if (FightStarted) {
                UpdateTidalWave();
                UpdateSluiceAttack();
            }
        }

        #region Tidal Wave

        protected void UpdateTidalWave () {
            if (_TidalWaveStartedWhen != null) {
                // Example: at 4 s, intensity is 4/8 = 0.5 and depth is 256. At 9 s the wave is in
                // the hold at 1. At 10 s it is 0.5 s into ramp-down, intensity 0.5. From 10.5 s to
                // 13.5 s the clamp keeps intensity at 0.
                var timeSinceWaveStart = (float)TimeSpan.FromTicks(LocalTime.Ticks - _TidalWaveStartedWhen.Value).TotalSeconds;
                var intensity = 0.0f;

                var waveLocalTime = timeSinceWaveStart - 
                    TidalWaveRampDownDuration - TidalWaveRampUpDuration - TidalWaveHoldDuration - TidalWaveCooldown;

                // After 13.5 s the future completes and the fields clear. The rest of this update
                // still runs with intensity 0, so depth drops to 0, and the next update takes the
                // else branch and stops the loop.
                if (waveLocalTime > 0) {
                    _TidalWaveFuture.Complete();
                    _TidalWaveStartedWhen = null;
                    _TidalWaveFuture = null;
                    EventBus.Broadcast(DrownedQueen, "TidalWaveEnd");
                }

                if (timeSinceWaveStart <= TidalWaveRampUpDuration) {
                    intensity = MathHelper.Clamp(
                        timeSinceWaveStart / TidalWaveRampUpDuration, 0f, 1f
                    );
                } else {
                    timeSinceWaveStart -= TidalWaveRampUpDuration;
                    if (timeSinceWaveStart <= TidalWaveHoldDuration) {
                        intensity = 1.0f;
                    } else {
                        timeSinceWaveStart -= TidalWaveHoldDuration;
                        intensity = 1.0f - MathHelper.Clamp(
                            timeSinceWaveStart / TidalWaveRampDownDuration, 0f, 1f
                        );
                    }
                }

                // Play is called on every update of an active wave. Errors from setting the cue
                // variable are swallowed, so the depth below still updates.
                _TidalWaveLoop.Play();
                var cue = _TidalWaveLoop.GetCue();
                if (cue != null) {
                    try {
                        cue.SetVariable("Tidal Wave Intensity", intensity);
                    } catch {
                    }
                }

                SetWaterDepth(MathHelper.Lerp(TidalWaveHeightMin, TidalWaveHeightMax, intensity));
            } else {
                _TidalWaveLoop.Stop();
                SetWaterDepth(0);
            }
        }

        #endregion

        #region Sluice Attack

        protected void UpdateSluiceAttack () {
            if (_SluiceAttackStartedWhen != null) {
                // Example: at 3 s, intensity is 0.5 and open sluices show size 1 but do not flow.
                // From 6 s the water flows at full size until 10 s, ramp-down ends at 10.75 s, and
                // the future completes after 13.75 s.
                var timeSinceAttackStart = (float)TimeSpan.FromTicks(LocalTime.Ticks - _SluiceAttackStartedWhen.Value).TotalSeconds;
                var intensity = 0.0f;
                var isFlowing = false;

                var attackLocalTime = timeSinceAttackStart - 
                    SluiceAttackRampDownDuration - SluiceAttackRampUpDuration - SluiceAttackHoldDuration - SluiceAttackCooldown;

                // At the end, the sluices are closed and any runtime water is removed before the
                // future completes. The remaining code then runs once more with intensity 0 and
                // finds nothing left to remove.
                if (attackLocalTime > 0) {
                    CloseSluices();
                    UpdateSluices(0, false);

                    _SluiceAttackFuture.Complete();
                    _SluiceAttackStartedWhen = null;
                    _SluiceAttackFuture = null;
                    EventBus.Broadcast(DrownedQueen, "SluiceAttackEnd");
                }

                if (timeSinceAttackStart <= SluiceAttackRampUpDuration) {
                    intensity = MathHelper.Clamp(
                        timeSinceAttackStart / SluiceAttackRampUpDuration, 0f, 1f
                    );

                    // Rolling here rather than in SummonSluiceAttack means SluicesRandomized is
                    // broadcast after SluiceAttackBegin and SluicesClosed.
                    if (_SluiceStatus == 0) {
                        _SluiceStatus = 1;
                        RandomizeSluices();
                    }
                } else {
                    // Water flows only after ramp-up. During ramp-up the tiles open visually, but
                    // UpdateSluices removes any runtime fluid.
                    isFlowing = true;

                    timeSinceAttackStart -= SluiceAttackRampUpDuration;

                    if (timeSinceAttackStart <= SluiceAttackHoldDuration) {
                        intensity = 1.0f;
                    } else {
                        timeSinceAttackStart -= SluiceAttackHoldDuration;
                        intensity = 1.0f - MathHelper.Clamp(
                            timeSinceAttackStart / SluiceAttackRampDownDuration, 0f, 1f
                        );
                    }
                }

                UpdateSluices(intensity, isFlowing);

                _SluiceAttackLoop.Play();
                var cue = _SluiceAttackLoop.GetCue();
                if (cue != null) {
                    try {
                        cue.SetVariable("Sluice Attack Intensity", intensity);
                    } catch {
                    }
                }
            } else {
                _SluiceAttackLoop.Stop();
            }
        }

        #endregion

        #region Render

        public override void Draw (DrawFlags drawFlags) {
            // Nothing is drawn before the fight starts or when there is no boss object.
            if (!FightStarted)
                return;
            if (DrownedQueen == null)
                return;

            if (drawFlags.Check(DrawFlags.HUD)) {
                var growthStatus = 0f;

                var timeSinceStart = LocalTime.Ticks - FightStartedWhen;

                // Growth rises 0.33 per second and clamps at 2. For example, 3 s gives 0.99, and
                // from about 6.06 s on it stays at 2. The value is then scaled by the boss's
                // opacity.
                growthStatus = MathHelper.Clamp(timeSinceStart * 0.33f / TimeSpan.TicksPerSecond, 0f, 2f);

                Game.DrawBossHealthHUD(
                    "drownedqueen_small", DrownedQueen.HealthPool, DrownedQueen.ChainLock,
                    growthStatus * DrownedQueen.Opacity
                );
            }
        }

        #endregion

        #region Sluices

        protected void CreateSluiceWater () {
            foreach (var sluice in Sluices) {
                var tile = sluice.Tile;

                // Only the level description of the water is built here. Runtime geometry is
                // created on demand in UpdateSluices when a sluice starts flowing.
                var fluid = LevelFallingFluid.FromPair(
                    tile.Bounds.BottomLeft + new Vector2(SluiceWaterMarginX, -SluiceWaterMarginY),
                    tile.Bounds.BottomRight + new Vector2(-SluiceWaterMarginX, SluiceWaterHeight)
                );
                fluid.Layer = GeometryLayer.Overlay;
                fluid.FlowSpeed = 525;
                fluid.Level = Game.Level;
                fluid.TileName = "Aqueduct\\rushingwater_{piece}";
                fluid.Name = tile.Name + "Water";

                sluice.LevelFluid = fluid;
            }
        }

        public void CloseSluices () {
            foreach (var sluice in Sluices) {
                // Closing resets only the tile's look; IsOpen keeps the last roll until
                // RandomizeSluices runs again.
                sluice.Tile.Variation = 0;
            }

            if (DrownedQueen != null) {
                EventBus.Broadcast(DrownedQueen, "SluicesClosed");
            }
        }

        public void RandomizeSluices () {
            foreach (var sluice in Sluices) {
                sluice.IsOpen = Game.RNG.NextDouble() <= SluiceOpenProbability;
            }

            if (DrownedQueen != null) {
                EventBus.Broadcast(DrownedQueen, "SluicesRandomized");
            }
        }

        protected void UpdateSluices (float ramp, bool flowing) {
            foreach (var sluice in Sluices) {
                var size = 0;

                if (sluice.IsOpen) {
                    // Only open sluices get a size: a ramp of 0.66 or more gives 2, 0.33 up to
                    // 0.66 gives 1, and anything lower gives 0. For example, a ramp of 0.5 gives
                    // 1.
                    if (ramp >= 0.66f) {
                        size = 2;
                    } else if (ramp >= 0.33f) {
                        size = 1;
                    }
                }

                // Variation is written only when it changes.
                if (sluice.Tile.Variation != size)
                    sluice.Tile.Variation = size;

                if (flowing) {
                    // While flowing, runtime fluid is created on the first update in which a
                    // sluice has a nonzero size. It is removed, disposed and invalidated when
                    // ramp-down brings the size back to 0.
                    if ((size != 0) && (sluice.RuntimeFluid == null)) {
                        var rff = sluice.LevelFluid.GetRuntimeGeometry(this) as RuntimeFallingFluid;
                        rff.Initialize();
                        sluice.RuntimeFluid = rff;
                        Geometry.Add(sluice.RuntimeFluid);
                    } else if ((size == 0) && (sluice.RuntimeFluid != null)) {
                        Geometry.Remove(sluice.RuntimeFluid);
                        sluice.RuntimeFluid.Dispose();
                        sluice.RuntimeFluid = null;
                        sluice.LevelFluid.InvalidateRuntimeGeometry();
                    }
                } else {
                    // When the water is not flowing, any existing fluid is removed, disposed and
                    // invalidated the same way.
                    if (sluice.RuntimeFluid != null) {
                        Geometry.Remove(sluice.RuntimeFluid);
                        sluice.RuntimeFluid.Dispose();
                        sluice.RuntimeFluid = null;
                        sluice.LevelFluid.InvalidateRuntimeGeometry();
                    }
                }

                // The fluid fades with the ramp. On every update in which it overlaps Aram, it
                // deals the full tick damage with the fluid as the source.
                if (sluice.RuntimeFluid != null) {
                    sluice.RuntimeFluid.Opacity = ramp;

                    if (sluice.RuntimeFluid.Bounds.Intersects(Players.Aram.Bounds))
                        Players.Aram.Injure(sluice.RuntimeFluid, (float)SluiceAttackTickDamage);
                }
            }
        }

        #endregion

        #region API

        /// <summary>
        /// Starts a wave at the current tick, with the sign of direction setting the water flow.
        /// The returned future completes once 13.5 s of fight updates have passed, when
        /// UpdateTidalWave also broadcasts TidalWaveEnd.
        /// </summary>
        public SignalFuture SummonTidalWave (int direction) {
            _TidalWaveFuture = new SignalFuture();
            _TidalWaveStartedWhen = LocalTime.Ticks;
            SetWaterDirection(direction);
            EventBus.Broadcast(DrownedQueen, "TidalWaveBegin");
            return _TidalWaveFuture;
        }

        /// <summary>
        /// Starts an attack at the current tick. It closes all sluices and resets _SluiceStatus so
        /// the next update rolls which sluices open. The future completes after 13.75 s of fight
        /// updates.
        /// </summary>
        public SignalFuture SummonSluiceAttack () {
            _SluiceAttackFuture = new SignalFuture();
            _SluiceAttackStartedWhen = LocalTime.Ticks;
            EventBus.Broadcast(DrownedQueen, "SluiceAttackBegin");
            CloseSluices();
            _SluiceStatus = 0;
            return _SluiceAttackFuture;
        }

        #endregion
    }
}
