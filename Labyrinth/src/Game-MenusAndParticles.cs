/*
 * Part of the game class that runs its menus as iterator tasks, resolves names used by scripts,
 * spawns and updates particle effects, loads and switches levels, and sets up viewport scaling and
 * clear-time render state. Menus yield other menus and tasks, so a choice in one screen resumes
 * the caller only after the sub-flow ends. Particles are created by the Spawn* methods with random
 * ranges from the shared RNG, and each particle kind has an Update* method that ages it and
 * removes it past an opacity threshold. SwitchLevel ties level loading, player creation and screen
 * fades together in a fixed order. UpdateViewportAttributes derives the matrices and scissor
 * rectangle that later draw and clear code read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Squared.Game;
using Squared.Game.Input;
using Squared.Game.Serialization;
using Squared.Util;
using Squared.Util.Event;
using Squared.Task;
using Squared.Util.Bind;
using Environment = System.Environment;
using System.IO.Compression;
using System.Windows.Forms;
using Labyrinth.Framework;
using System.Deployment.Application;
using LabyrinthModel;
using Labyrinth.Render;
using System.Text;

namespace Labyrinth
{
    public partial class Game : Microsoft.Xna.Framework.Game, INamedObject, IEventSource
    {
        /// <summary>
        /// Keeps the pause menu up in a loop: Save Game, Options and Quit each run their own flow
        /// and then return to the pause menu, while Resume or a cancelled menu leaves the loop and
        /// releases the pause.
        /// </summary>
        protected IEnumerator<object> ShowPauseMenu()
        {
            // The game stays paused while the pause menu or anything opened from it is shown.
            using (Pause())
            {
                while (true)
                {
                    Squared.Task.Future<string> choice;
                    // The yield waits for the menu task to finish; choice then carries the label
                    // of the selected entry.
                    yield return ShowMenu("Pause", new object[] { "Resume", "Save Game", "Options", "Quit" }).Run(out choice);

                    switch (choice.Result)
                    {
                        case "Save Game":
                            Future saved;
                            yield return SaveSavedGame().Run(out saved);
                            // A failed save is shown to the player as a message instead of ending
                            // this task, and the loop then shows the pause menu again.
                            if (saved.Failed)
                                yield return ShowMessage(TaskErrorToString(saved.Error), MessageStyle.Default);
                            break;
                        case "Options":
                            yield return ShowOptionsMenu();
                            break;
                        case "Quit":
                            yield return ShowQuitMenu();
                            break;
                        default:
                            // Resume, or the menu was cancelled.
                            yield break;
                    }
                }
            }
        }

        protected IEnumerator<object> ShowQuitMenu()
        {
            Squared.Task.Future<string> choice;
            // Quit is called only for "Quit Game"; "Go Back" or any other result just returns to
            // the caller, which for the pause menu means showing it again.
            yield return ShowMenu("Quit", new object[] { "Go Back", "Quit Game" }).Run(out choice);

            // The game quits only when the user confirmed.
            if (choice.Result == "Quit Game")
                Quit();
        }

        /// <summary>
        /// Shows the debug menu once under a pause. Toggle items switch their setting through their
        /// own delegates, and after the menu returns only the three plain labels lead to further
        /// action; any other result ends the task and the pause.
        /// </summary>
        protected IEnumerator<object> ShowDebugMenu()
        {
            using (Pause())
            {
                Squared.Task.Future<string> choice;
                yield return ShowMenu("Debug", new object[] {
                    "Go Back",
                    new ToggleMenuItem { Text = "Event Overlay", GetValue = GetToggleEventOverlayState, Toggle = ToggleEventOverlay },
                    new ToggleMenuItem { Text = "Profiler Overlay", GetValue = GetToggleProfilerOverlayState, Toggle = ToggleProfilerOverlay },
                    new ToggleMenuItem { Text = "Debug Drawing", GetValue = GetToggleDebugDrawingState, Toggle = ToggleDebugDrawing },
                    new ToggleMenuItem { Text = "Tile Debug Drawing", GetValue = GetToggleTileDebugDrawingState, Toggle = ToggleTileDebugDrawing },
                    new ToggleMenuItem { Text = "HUD Debug Drawing", GetValue = GetToggleHUDDebugDrawing, Toggle = ToggleHUDDebugDrawing },
                    new ToggleMenuItem { Text = "HUD", GetValue = GetToggleHUDState, Toggle = ToggleHUD },
                    new ToggleMenuItem { Text = "Particles", GetValue = GetToggleParticlesState, Toggle = ToggleParticles },
                    new ToggleMenuItem { Text = "Title-Safe Area", GetValue = GetToggleTitleSafeAreaState, Toggle = ToggleTitleSafeArea },
                    "Sprite Viewer",
                    "Level Select",
                    "Constant Editor"
                }).Run(out choice);

                switch (choice.Result)
                {
                    case "Sprite Viewer":
                        yield return ShowSpriteViewer();
                        break;
                    case "Level Select":
                        yield return ShowLevelSelectMenu();
                        break;
                    case "Constant Editor":
                        // Called directly instead of being yielded, so this iterator does not wait
                        // on it as a task before finishing.
                        ConstantEditor.Show(Window);
                        break;
                }
            }
        }

        protected IEnumerator<object> ShowSpriteViewer()
        {
            // The sprite names are copied into an array once, so the indices used by the scroll
            // list and the two selection callbacks all refer to the same fixed order.
            var state = new SpriteViewerState { Sprites = Sprites.Keys.ToArray() };
            // With no sprites the viewer is not shown at all, because the first selectSprite(0)
            // below would index an empty array.
            if (state.Sprites.Length == 0)
                yield break;

            // Picking a sprite lists its animations and plays the first; picking an animation plays
            // it in the display at the top of the menu.
            var display = new SpriteViewerDisplay(RuntimeLevel);
            Action<int> selectAnimation = (i) =>
            {
                state.SelectedAnimation = i;
                display.PlayAnimation(state.Animations[i]);
            };
            // Selecting a sprite replaces the animation list with that sprite's animations and
            // always restarts at animation 0, so the animation index never points past the new
            // list.
            Action<int> selectSprite = (i) =>
            {
                state.SelectedSprite = i;
                display.SpriteName = state.Sprites[i];
                state.Animations = display.Sprite.Animations.Keys.ToArray();
                selectAnimation(0);
            };
            // Initial selection happens before the menu is built, so both lists and the display
            // already hold a valid sprite and animation when the menu first draws.
            selectSprite(0);

            // The scroll lists read the state through delegates on each access, so a change made
            // by selectSprite shows up in the animation list without rebuilding the menu.
            yield return ShowMenu("SpriteViewer", new object[] {
                display,
                new ScrollListMenuItem<string> { GetItems = () => state.Sprites, GetSelectedIndex = () => state.SelectedSprite, SetSelectedIndex = selectSprite },
                new ScrollListMenuItem<string> { GetItems = () => state.Animations, GetSelectedIndex = () => state.SelectedAnimation, SetSelectedIndex = selectAnimation },
                "Go Back"
            });
        }

        /// <summary>
        /// This and the other Show* methods below return a separate iterator object with its game
        /// field set to this instance; the caller runs it as a task like the hand-written menus
        /// above.
        /// </summary>
        public IEnumerator<object> ShowTitleScreen()
        {
            return new TitleScreenIterator(0) { game = this };
        }

        protected IEnumerator<object> ShowHelpMenu()
        {
            return new HelpMenuIterator(0) { game = this };
        }

        protected IEnumerator<object> ShowChapterSelectScreen()
        {
            return new ChapterSelectScreenIterator(0) { game = this };
        }

        protected IEnumerator<object> ShowLevelSelectMenu()
        {
            return new LevelSelectMenuIterator(0) { game = this };
        }

        protected IEnumerator<object> ShowOptionsMenu()
        {
            return new OptionsMenuIterator(0) { game = this };
        }

        protected IEnumerator<object> ShowGameplayOptionsMenu()
        {
            return new GameplayOptionsMenuIterator(0) { game = this };
        }

        protected IEnumerator<object> ShowVideoOptionsMenu()
        {
            return new VideoOptionsMenuIterator(0) { game = this };
        }

        protected IEnumerator<object> ShowAudioOptionsMenu()
        {
            return new AudioOptionsMenuIterator(0) { game = this };
        }

        public object FindNamedObject(string name)
        {
            // Resolves names against whichever level is current when this is called.
            return FindNamedObject(name, this.RuntimeLevel);
        }

        /// <summary>
        /// Fixed names are checked first, so "level", "audio", "playerstate", the two player names
        /// and "game" always win over a level object with the same name. Only "level"/"Level" and
        /// "game"/"Game" accept two spellings; the others match exactly. Player names give null
        /// when there is no level or it has no Players yet.
        /// </summary>
        public object FindNamedObject(string name, RuntimeLevel level)
        {
            if ((name == "level") || (name == "Level"))
                return level;
            else if (name == "audio")
                return Audio;
            else if (name == "playerstate")
                return this.PlayerState;
            else if (name == "player" || name == "Aram")
            {
                if ((level == null) || (level.Players == null))
                    return null;

                return level.Players.Aram;
            }
            else if (name == "Kimiya")
            {
                if ((level == null) || (level.Players == null))
                    return null;

                return level.Players.Kimiya;
            }
            else if (name == "game" || name == "Game")
                return this;

            // Without a level there is nothing to search, so any name not matched above yields
            // null.
            if (level == null)
                return null;

            object result = null;
            if (level.Level.GetObjectByName(name, out result))
            {
                // A stored geometry or entity definition is turned into its runtime counterpart in
                // the given level; any other object is returned as stored.
                if (result is ILevelGeometry)
                    result = (result as ILevelGeometry).GetRuntimeGeometry(level);
                else if (result is LevelEntity)
                    result = (result as LevelEntity).GetRuntimeEntity(level);
            }

            return result;
        }

        public Func<T> ParseExpression<T>(string expression)
        {
            // The expression is compiled once here; the returned delegate evaluates it again on
            // each call and casts the value to T, so it reflects state at the time of the call.
            var expr = ExpressionCompiler.CompileExpression(expression);
            return () =>
            {
                return (T)expr.GetValue();
            };
        }

        public void Quit()
        {
            // With threaded drawing, pending draw work is waited for first, so Exit is not called
            // while the draw thread still has queued work.
            if (UseThreadedDraw)
                _DrawThread.WaitForPendingWork();

            Exit();
        }

        internal void SpawnSparkle(Vector2 position, Vector2 vel, Color color)
        {

            Particle particle = new Particle();

            particle.Position = position;
            // Sparkles start with a random rotation and a rising velocity (negative Y) of 0.5 to
            // 1.5 added to the caller's velocity; UpdateSparkles then moves and accelerates them
            // upward.
            particle.Rotation = RNG.NextFloat(0, MathHelper.TwoPi);
            particle.Opacity = RNG.NextFloat(0.35f, 0.45f);
            particle.Velocity = new Vector2(0, RNG.NextFloat(-0.5f, -1.5f)) + vel;
            particle.Scale = RNG.NextFloat(0.35f, 0.5f);
            particle.Color = color;

            SparkleParticles.Spawn(particle);
        }

        internal void SpawnSparkle(Vector2 position, Vector2 vel)
        {
            // White is used when no colour is given.
            SpawnSparkle(position, vel, Color.White);
        }

        /// <summary>
        /// Sparks take the caller's direction as their velocity unchanged, so its length is the
        /// speed. Rotation is not set here because UpdateSparks derives it from the velocity on
        /// each update.
        /// </summary>
        internal void SpawnSpark(Vector2 position, Vector2 direction)
        {

            Particle particle = new Particle();

            particle.Position = position;
            particle.Opacity = RNG.NextFloat(0.4f, 0.6f);
            particle.Velocity = direction;
            // A warm colour: red 0.8 to 1, green 0.45 to 0.65, blue 0.2 to 0.35.
            particle.Color = new Color(RNG.NextFloat(0.8f, 1.0f), RNG.NextFloat(0.45f, 0.65f), RNG.NextFloat(0.2f, 0.35f), 1);
            particle.Scale = RNG.NextFloat(0.275f, 0.35f);
            SparkParticles.Spawn(particle);
        }

        internal void SpawnSpray(Vector2 position, Color color, Vector2 direction, float opacity)
        {

            Particle particle = new Particle();

            particle.Position = position;
            // The random opacity in the potion's spray range is scaled by the caller's opacity, so
            // passing 0.5 halves it.
            particle.Opacity = RNG.NextFloat(ThrownPotion.SprayMinOpacity, ThrownPotion.SprayMaxOpacity) * opacity;
            particle.Color = color;
            particle.Scale = RNG.NextFloat(ThrownPotion.SprayMinScale, ThrownPotion.SprayMaxScale);
            particle.Rotation = 0;
            // The direction is scaled by the spray speed; UpdateSpray adds this velocity to the
            // position every update.
            particle.Velocity = direction * ThrownPotion.SprayFloatSpeed;

            SprayParticles.Spawn(particle);
        }

        public void SpawnGlint(Vector2 position)
        {

            // Glints get no velocity, so they stay at the spawn point while UpdateGlints grows,
            // spins and fades them.
            Particle particle = new Particle();

            particle.Position = position;
            particle.Opacity = RNG.NextFloat(0.4f, 0.5f);
            particle.Color = Colors.White;
            particle.Scale = RNG.NextFloat(0.17f, 0.22f);
            particle.Rotation = RNG.NextFloat(-MathHelper.Pi, MathHelper.Pi);

            GlintParticles.Spawn(particle);
        }

        public void SpawnRing(Vector2 position, Color color, float scale, int group)
        {

            Particle particle = new Particle();

            particle.Position = position;
            particle.Opacity = RNG.NextFloat(0.9f, 1.0f);
            particle.Color = color;
            particle.Scale = RNG.NextFloat(0.9f, 1.0f) * scale;
            // The group id ties the ring to an entry in ParticleGroups, which UpdateRings reads to
            // pull the ring toward an attractor.
            particle.Group = group;

            RingParticles.Spawn(particle);
        }

        /// <summary>
        /// Sprays sparks along every edge of the polygon, one candidate every 4 units starting at a
        /// random offset of 1 to 3, placed 1 unit off the edge on its left perpendicular and aimed
        /// within 45 degrees of it at 0.66 to 1 units per update. A candidate is dropped when it
        /// lies inside any collision polygon of nearby level geometry. For a 20-unit edge
        /// spawnRange is 18; a start of 2 gives candidates at 2, 6, 10 and 14.
        /// </summary>
        public void SpawnSparks(Polygon polygon)
        {
            // The sector range is taken once from the polygon bounds grown by 4, which covers
            // every candidate since each sits within 1 unit of an edge.
            Bounds polygonBounds = polygon.Bounds.Expand(4, 4);
            var startSectorIndex = RuntimeLevel.Geometry.GetIndexFromPoint(polygonBounds.TopLeft);
            var endSectorIndex = RuntimeLevel.Geometry.GetIndexFromPoint(polygonBounds.BottomRight);

            // The same ItemInfo is reused by GetNext for every item visited.
            SpatialCollection<IRuntimeGeometry>.ItemInfo temp = null;

            float maxBasisAngle = MathHelper.PiOver4;
            bool dontSpawn = false;

            for (int i = 0; i < polygon.Count; i++)
            {
                var edge = polygon.GetEdge(i);
                Vector2 direction = edge.End - edge.Start;
                // Edges with spawnRange at or below 1 produce no candidates, because the first
                // offset is at least 1.
                var spawnRange = direction.Length() - 2;
                direction.Normalize();
                var basis = direction.PerpendicularLeft();
                for (float offset = RNG.NextFloat(1, 3); offset < spawnRange; offset += 4)
                {
                    Vector2 spawnPosition = edge.Start + (direction * offset) + basis;
                    Vector2 spawnDirection = (basis.Rotate(RNG.NextFloat(-maxBasisAngle, maxBasisAngle)) * RNG.NextFloat(0.66f, 1));
                    dontSpawn = false;

                    // The spatial query is repeated for each candidate and disposed after it; the
                    // flag makes it stop at the first collision polygon that contains the point.
                    using (var items = RuntimeLevel.Geometry.GetItemsFromSectors(startSectorIndex, endSectorIndex))
                    {
                        while (items.GetNext(ref temp))
                        {
                            if (dontSpawn)
                                break;

                            IRuntimeGeometry runtimeGeometry = temp.Item;

                            foreach (DrawablePolygon polyRegion in runtimeGeometry.GetCollisionList())
                            {
                                if (dontSpawn)
                                    break;

                                dontSpawn = Geometry.PointInPolygon(spawnPosition, polyRegion);
                            }
                        }
                    }

                    if (!dontSpawn)
                        SpawnSpark(spawnPosition, spawnDirection);
                }
            }
        }

        /// <summary>
        /// Makes 24 attempts around a point: each picks a random direction, scales it to 1.66 to
        /// 2.66 units, places the spark that far from the point and uses the same vector as its
        /// velocity. Only geometry in the point's own sector is tested, and any candidate inside a
        /// collision polygon is skipped, so fewer than 24 sparks can appear.
        /// </summary>
        public void SpawnSparks(Vector2 position)
        {
            var origin = RuntimeLevel.Geometry.GetIndexFromPoint(position);

            SpatialCollection<IRuntimeGeometry>.ItemInfo temp = null;
            Vector2 direction = new Vector2();
            bool dontSpawn = false;

            for (int i = 0; i < 24; i++)
            {
                direction.X = RNG.NextFloat(-1f, 1f);
                direction.Y = RNG.NextFloat(-1f, 1f);
                direction.Normalize();
                direction *= RNG.NextFloat(1.66f, 2.66f);
                Vector2 spawnPosition = position + direction;

                dontSpawn = false;
                using (var items = RuntimeLevel.Geometry.GetItemsFromSectors(origin, origin))
                {
                    while (items.GetNext(ref temp))
                    {
                        if (dontSpawn)
                            break;

                        IRuntimeGeometry runtimeGeometry = temp.Item;

                        foreach (DrawablePolygon polyRegion in runtimeGeometry.GetCollisionList())
                        {
                            if (dontSpawn)
                                break;

                            dontSpawn = Geometry.PointInPolygon(spawnPosition, polyRegion);
                        }
                    }
                }

                if (!dontSpawn)
                    SpawnSpark(spawnPosition, direction);
            }
        }

        public void SpawnPotionSpray(Vector2 position, Color color1, Color color2)
        {
            float sprayRadius = ThrownPotion.SprayRadius;
            // The particle count is truncated to an int, so a value of 12.9 spawns 12 particles.
            int particleCount = (int)ThrownPotion.SprayParticleCount;
            Vector2 offset = new Vector2();

            for (int i = 0; i < particleCount; i++)
            {
                offset.X = RNG.NextFloat(-1f, 1f);
                offset.Y = RNG.NextFloat(-1f, 1f);
                offset.Normalize();

                // Each particle is placed in a random direction between 0.1 and SprayRadius from
                // the centre, with a colour mixed randomly between the two given colours, and
                // moves outward along that same direction.
                SpawnSpray(position + (offset * RNG.NextFloat(0.1f, sprayRadius)), Color.Lerp(color1, color2, RNG.NextFloat(0f, 1f)), offset, 1f);
            }
        }

        /// <summary>
        /// size sets both the particle count and their spread and scale: size 16 gives 16 particles
        /// within 12 units of the centre at a scale factor of 1, and size 8 gives 8 particles
        /// within 6 units at factor 0.5. The opacity argument multiplies each particle's 0.06 to
        /// 0.225 opacity.
        /// </summary>
        public void SpawnSmokePuff(Vector2 position, int size, float opacity)
        {
            float scaleFactor = size / 16.0f;
            Vector2 offset = new Vector2();

            for (int i = 0; i < size; i++)
            {
                offset.X = RNG.NextFloat(-1f, 1f);
                offset.Y = RNG.NextFloat(-1f, 1f);
                offset.Normalize();
                offset *= RNG.NextFloat(0, size * 0.75f);

                this.SmokeParticles.Spawn(new Particle
                {
                    Position = position + offset,
                    Opacity = RNG.NextFloat(0.06f, 0.225f) * opacity,
                    Rotation = (float)RNG.NextDouble(-Math.PI, Math.PI),
                    Scale = RNG.NextFloat(0.3f, 0.8f) * scaleFactor,
                    Color = Colors.White
                });
            }
        }

        public void SpawnHitEffect(Vector2 position, int size)
        {
            // size is the particle count, and the maximum random distance is size * 15, so size 10
            // gives 10 particles drawn from up to 150 units at a scale factor of 1.
            float scaleFactor = size / 10.0f;
            Vector2 offset = new Vector2();
            float maxRotation = MathHelper.TwoPi;

            for (int i = 0; i < size; i++)
            {
                offset.X = RNG.NextFloat(-1f, 1f);
                offset.Y = RNG.NextFloat(-1f, 1f);
                offset.Normalize();

                //Progress through the effect
                float progress = 1f - ((float)i / size);
                
                //Distance from position of the particle
                offset *= RNG.NextFloat(0, size * 15);
                // Later particles lie further out along their direction and are smaller and
                // fainter, as progress falls from 1 towards 0.
                float relativeDistance = offset.Length() / (size * 15);
                // relativeDistance is taken before this scaling, so size and opacity follow the
                // random draw while the final position shrinks toward the centre for low i;
                // particle 0 always sits exactly at position. Example with size 10, i = 5 and a
                // draw of 60: relativeDistance 0.4, the particle lands 30 units out, opacity is
                // 0.6 * 0.25 * 0.45 + 0.25 = 0.3175 and scale is 0.6 * 1 * 0.5 * 0.6 + 0.05 =
                // 0.23.
                offset *= (float)i / size;

                // The first particle (progress 1) gets 0.25 at the full distance and 0.7 at the
                // centre; later ones fade towards 0.25.
                float opacity = ((1f - relativeDistance)) * (progress * progress) * 0.45f + 0.25f;

                this.HitParticles.Spawn(new Particle
                {
                    Position = position + offset,
                    Opacity = opacity,
                    Scale = ((1f - relativeDistance)) * scaleFactor * progress * 0.6f + 0.05f,
                    Color = Colors.White,
                    Rotation = RNG.NextFloat(0, maxRotation)
                });
            }
        }

        /// <summary>
        /// Moves each spark through level geometry with the shared _ParticleResolver, whose fields
        /// are overwritten for every particle before the test. A spark fades by 0.01 per update and
        /// is removed at 0, so one starting at 0.5 lasts 50 updates.
        /// </summary>
        protected void UpdateSparks(ref UnorderedList<Particle>.Enumerator particles)
        {
            while (particles.MoveNext())
            {
                Particle p = particles.Current;

                p.Opacity -= 0.01f;

                _ParticleResolver.position = p.Position;
                _ParticleResolver.velocity = p.Velocity;
                _ParticleResolver.Reset();

                // A null result means no geometry blocked the move; only then is gravity added, so
                // a spark touching geometry keeps the resolver's velocity unchanged.
                var result = RuntimeLevel.ObstructionTest(_ParticleResolver, ObstructionFlags.Geometry);

                p.Position = _ParticleResolver.resultPosition;
                p.Velocity = _ParticleResolver.resultVelocity;

                if (result == null)
                    p.Velocity.Y += 0.025f; // gravity

                // The rotation follows the direction of travel, turned a quarter turn.
                p.Rotation = (float)Math.Atan2(p.Velocity.Y, p.Velocity.X) + MathHelper.PiOver2;

                // Changes to p are kept only through SetCurrent; RemoveCurrent drops the particle
                // instead.
                if (p.Opacity <= 0)
                    particles.RemoveCurrent();
                else
                    particles.SetCurrent(ref p);
            }
        }

        /// <summary>
        /// Glints start at opacity 0.4 to 0.5 and lose 0.03 per update, so they are removed after
        /// about 12 to 15 updates, having grown by 0.025 each time.
        /// </summary>
        protected static void UpdateGlints(ref UnorderedList<Particle>.Enumerator particles)
        {
            while (particles.MoveNext())
            {
                Particle p = particles.Current;

                p.Opacity -= 0.03f;
                p.Scale += 0.025f;
                p.Rotation += 0.03f;

                if (p.Opacity <= 0.05f)
                    particles.RemoveCurrent();
                else
                    particles.SetCurrent(ref p);
            }
        }

        /// <summary>
        /// Rings drift at an angle derived from their opacity through Arithmetic.Pulse between -125
        /// and -35 degrees, which points upward with Y growing downward, plus a pull toward their
        /// group's attractor when one is set.
        /// </summary>
        protected void UpdateRings(ref UnorderedList<Particle>.Enumerator particles)
        {
            float minAngle = MathHelper.ToRadians(-125);
            float maxAngle = MathHelper.ToRadians(-35);
            ParticleGroup pg = new ParticleGroup();
            int lastPgId = -1;

            while (particles.MoveNext())
            {
                Particle p = particles.Current;

                var angle = Arithmetic.Pulse(p.Opacity * 2, minAngle, maxAngle);
                var drift = new Vector2((float)Math.Cos(angle) * 0.8f, (float)Math.Sin(angle) + -0.5f);

                // The group is looked up only when the id changes from the previous particle, so a
                // run of rings in the same group shares one lookup; an id with no entry gets an
                // empty group without an attractor.
                if (p.Group != lastPgId)
                {
                    lastPgId = p.Group;
                    if (!ParticleGroups.TryGetValue(lastPgId, out pg))
                        pg = new ParticleGroup();
                }

                if (pg.AttractorStrength.HasValue)
                {
                    // The pull is a unit vector toward the attractor times its strength, so
                    // strength 0.5 adds half a unit per update regardless of distance.
                    var direction = Vector2.Normalize((pg.AttractorLocation - p.Position)) * pg.AttractorStrength.Value;
                    drift += direction;
                }
                
                p.Position += drift;

                // A ring starting at opacity 0.95 loses 0.015 per update and is removed at 0.05,
                // after about 60 updates.
                p.Opacity -= 0.015f;
                p.Scale -= 0.001f;

                if (p.Opacity <= 0.05f)
                    particles.RemoveCurrent();
                else
                    particles.SetCurrent(ref p);
            }
        }

        protected static void UpdateSparkles(ref UnorderedList<Particle>.Enumerator particles)
        {
            while (particles.MoveNext())
            {
                Particle p = particles.Current;

                p.Opacity -= 0.013f;
                p.Position += p.Velocity;
                // The vertical velocity grows away from zero upward: vy becomes 1.085 * vy -
                // 0.085, so -1 becomes -1.17 on the next update.
                p.Velocity.Y += -0.085f + (p.Velocity.Y * 0.085f);
                p.Scale += 0.0006f;

                // Starting at 0.35 to 0.45 and losing 0.013 per update, a sparkle is removed after
                // about 18 to 25 updates.
                if (p.Opacity <= 0.125f)
                    particles.RemoveCurrent();
                else
                    particles.SetCurrent(ref p);
            }
        }

        protected static void UpdateHits(ref UnorderedList<Particle>.Enumerator particles)
        {
            while (particles.MoveNext())
            {
                Particle p = particles.Current;

                // Hit particles start at opacity 0.25 to 0.7 and so last about 10 to 28 updates
                // while growing by 0.03 each time.
                p.Opacity -= 0.025f;
                p.Scale += 0.03f;

                if (p.Opacity <= 0)
                    particles.RemoveCurrent();
                else
                    particles.SetCurrent(ref p);
            }
        }

        protected static void UpdateSmoke(ref UnorderedList<Particle>.Enumerator particles)
        {
            while (particles.MoveNext())
            {
                Particle p = particles.Current;

                p.Opacity -= 0.0075f;
                p.Scale += 0.045f;
                p.Rotation += 0.025f;

                // With an opacity multiplier of 1, smoke spawned at 0.06 to 0.1075 is already at
                // or below 0.1 after its first update and is removed then.
                if (p.Opacity <= 0.1f)
                    particles.RemoveCurrent();
                else
                    particles.SetCurrent(ref p);
            }
        }

        protected static void UpdateSpray(ref UnorderedList<Particle>.Enumerator particles)
        {
            while (particles.MoveNext())
            {
                Particle p = particles.Current;

                p.Opacity -= 0.05f;
                p.Position += p.Velocity;
                p.Scale += 0.1f;
                p.Rotation += 0.0175f;

                // Spray at full opacity multiplier starts within the potion's configured range and
                // loses 0.05 per update until it drops to 0.166.
                if (p.Opacity <= 0.166f)
                    particles.RemoveCurrent();
                else
                    particles.SetCurrent(ref p);
            }
        }

        /// <summary>
        /// A path ending in a backslash is treated as a folder under the content path. For other
        /// paths a file that exists under GetContentPath is preferred; otherwise the path under
        /// Content.RootDirectory is returned whether or not it exists.
        /// </summary>
        protected string ResolveContentPath(string path)
        {
            if (path.EndsWith("\\"))
                return Path.Combine(this.GetContentPath(), path);

            var fullContentPathUnencoded = Path.Combine(GetContentPath(), path);
            var nativePath = Path.Combine(Content.RootDirectory, path);

            if (File.Exists(fullContentPathUnencoded))
                return fullContentPathUnencoded;
            else
                return nativePath;
        }

        protected IEnumerator<object> ReloadAssets()
        {
            return new ReloadAssetsIterator(0) { game = this };
        }

        protected IEnumerator<object> LoadContentFromDirectory<T>(ContentLoader contentLoader, string directory, string filter) where T : LabyrinthModel.IContentNode
        {
            return new LoadContentFromDirectoryIterator<T>(0) { game = this, directory = directory, filter = filter };
        }

        protected IEnumerator<object> LoadCompiledContentFromDirectory<T>(ContentLoader loader, string directory)
            where T : LabyrinthModel.IContentNode
        {
            return new LoadCompiledContentFromDirectoryIterator<T>(0) { game = this, loader = loader, directory = directory };
        }

        protected Future<Level> LoadLevel(string filename)
        {
            // The level is parsed on a worker thread; the returned future completes with the
            // parsed level.
            var f = Future.RunInThread(() =>
            {
                var t1 = Squared.Util.Time.Ticks;

                Level result = null;


                // Any filename containing ".db" anywhere goes to the database loader; all other
                // names are read as XML.
                if (filename.Contains(".db"))
                    result = Level.LoadFromDatabase(Path.Combine(GetContentPath(), filename), TypeResolver);
                else
                    result = Level.LoadFromXml(Path.Combine(GetContentPath(), filename), TypeResolver);

                var t2 = Squared.Util.Time.Ticks;
                // The load time is written to the trace output in seconds.
                string message = String.Format("Loaded level '{0}' in {1:00.00} second(s).", filename, TimeSpan.FromTicks(t2 - t1).TotalSeconds);
                System.Diagnostics.Trace.WriteLine(message);

                return result;
            });

            return f;
        }

        /// <summary>
        /// Fades out, loads and prepares the new level, then fades back in, yielding the prepared
        /// level as the task's result. The fade-out is started before loading so the load overlaps
        /// the 1.5-second fade, and players are created before the fade-out is awaited. Only when
        /// apply is true does the new level become the active one.
        /// </summary>
        public IEnumerator<object> SwitchLevel(string newLevel, bool apply)
        {
            var fadeOut = FadeScreen(Color.TransparentBlack, Color.Black, 1.5f).WaitForEnd(Scheduler);

            RuntimeLevel result;
            Level level;
            using (ShowProgress())
            {
                var f = this.LoadLevel(newLevel);
                // The load runs under the progress indicator, which stays up only until the level
                // is read.
                yield return f;

                level = f.Result;
            }

            result = RuntimeLevel.FromLevel(this, level);

            this.CreatePlayers(result);

            // The level is applied only after the screen is fully black, so the switch is not
            // visible.
            yield return fadeOut;

            if (apply)
                this.ApplyLevel(result);

            // force any finalization to happen now while we're fading into the game
            GC.Collect();

            // The fade-in is started but not waited for, so the result is returned while the
            // screen is still fading in.
            FadeScreen(Color.Black, Color.TransparentBlack, 1.5f);

            yield return new Result(result);
        }

        /// <summary>
        /// Creates both player characters in the level, adds them to its entity list at its spawn
        /// location, and stores them in runtimeLevel.Players, where FindNamedObject looks them up.
        /// </summary>
        internal Players CreatePlayers(RuntimeLevel runtimeLevel)
        {
            Aram player = new Aram(runtimeLevel);
            Kimiya playerb = new Kimiya(runtimeLevel);
            runtimeLevel.Entities.Add(player);
            runtimeLevel.Entities.Add(playerb);

            playerb.Position = player.Position = runtimeLevel.SpawnLocation;

            var players = new Players
            {
                Aram = player,
                Kimiya = playerb
            };

            runtimeLevel.Players = players;

            return players;
        }

        private string GetContentPath()
        {
            // Checked in order: the edited content path if set and present, then a Content folder
            // four levels above the content root, then the content root itself, which is returned
            // without being made absolute.
            var localContent = Content.RootDirectory + @"\..\..\..\..\Content\";

            if ((_EditedContentPath != null) && Directory.Exists(_EditedContentPath))
                return Path.GetFullPath(_EditedContentPath);
            else if (Directory.Exists(localContent))
                return Path.GetFullPath(localContent);
            else
                return Content.RootDirectory;
        }

        /// <summary>
        /// Fits the fixed 1280x720 logical screen into the backbuffer with uniform scale and
        /// centres it with letterboxing. For a 1920x1200 backbuffer the scale is min(1.5, 1.667) =
        /// 1.5, the actual size in logical units is 1280x800, the vertical offset is 40, and the
        /// scissor rectangle is (0, 60, 1920, 1080).
        /// </summary>
        protected void UpdateViewportAttributes()
        {
            ViewportWidth = 1280;
            ViewportHeight = 720;

            ViewportScale = Math.Min(
                GraphicsDevice.Viewport.Width / (float)ViewportWidth,
                GraphicsDevice.Viewport.Height / (float)ViewportHeight
            );

            ActualViewportWidth = GraphicsDevice.Viewport.Width / ViewportScale;
            ActualViewportHeight = GraphicsDevice.Viewport.Height / ViewportScale;

            // The translation is applied before the scale, so a logical point is first shifted by
            // the letterbox offset and then scaled to pixels.
            _SpriteBatchMatrix =
                Matrix.Multiply(
                    Matrix.CreateTranslation(
                        (ActualViewportWidth - ViewportWidth) / 2,
                        (ActualViewportHeight - ViewportHeight) / 2,
                        0
                    ),
                    Matrix.CreateScale(
                        ViewportScale, ViewportScale, 1f
                    )
                );

            float xOffset = (ActualViewportWidth - ViewportWidth) / 2.0f,
                yOffset = (ActualViewportHeight - ViewportHeight) / 2.0f;

            // Top and bottom are swapped so Y grows downward, and the ranges start at the negative
            // offsets so logical 0,0 lands at the corner of the centred 1280x720 area.
            _ProjectionMatrix = Matrix.CreateOrthographicOffCenter(
                -xOffset, ActualViewportWidth - xOffset,
                ActualViewportHeight - yOffset, -yOffset,
                0, 1
            );
            _ScissorRectangle = new Rectangle(
                (int)Math.Floor(xOffset * ViewportScale), (int)Math.Floor(yOffset * ViewportScale),
                (int)Math.Floor(ViewportWidth * ViewportScale),
                (int)Math.Floor(ViewportHeight * ViewportScale)
            );

            // Camera bounds are recomputed from the new viewport values.
            ResetCameraBounds();
        }

        /// <summary>
        /// Prepares state for clearing the screen: scissoring is turned off so the clear covers the
        /// letterbox too, and alpha testing passes only alpha above 0. Effect parameters are
        /// skipped until Materials exist; after that the world-space geometry effect gets the
        /// pending frame's projection, viewport and time, and CommitChanges pushes them to the
        /// device before the glimmer texture is set the same way.
        /// </summary>
        protected void SetupClearRenderState(DeviceManager deviceManager)
        {
            var device = deviceManager.Device;
            var renderState = device.RenderState;
            renderState.ScissorTestEnable = false;
            renderState.SeparateAlphaBlendEnabled = false;
            renderState.AlphaFunction = CompareFunction.Greater;
            renderState.ReferenceAlpha = 0;

            if (Materials == null)
                return;

            var frame = PendingFrameData;

            _WorldSpaceGeomEffect.Parameters["ProjectionMatrix"].SetValue(frame.ProjectionMatrix);
            _WorldSpaceGeomEffect.Parameters["ViewportPosition"].SetValue(frame.ViewportPosition);
            _WorldSpaceGeomEffect.Parameters["ViewportScale"].SetValue(frame.ViewportScale);
            _WorldSpaceGeomEffect.Parameters["Time"].SetValue(frame.Time);
            _WorldSpaceGeomEffect.CommitChanges();

            var glimmerMaterial = (EffectMaterial)Materials.Glimmer.BaseMaterial;

            glimmerMaterial.Effect.Parameters["GlimmerTexture"].SetValue(Glimmer);
            glimmerMaterial.Effect.CommitChanges();
        }

        protected void CleanupClearRenderState(DeviceManager deviceManager)
        {
            var device = deviceManager.Device;

            // After the clear, scissoring is turned back on with the letterbox rectangle, so later
            // drawing stays inside the 1280x720 area.
            device.ScissorRectangle = _ScissorRectangle;
            device.RenderState.ScissorTestEnable = true;
        }

        protected IEnumerator<object> LoadAppropriateFont(ContentLoader loader)
        {
            string fontName = "Gentium24";

            // The font is fixed; Font is assigned only after the loader's task finishes.
            var t = loader.LoadContent<SpriteFont>(fontName);

            yield return t;

            this.Font = t.Result;
        }

        protected Effect LoadEffect(string effectName)
        {
            Effect result;
            // Loading takes CreateResourceLock, so it never runs at the same time as other code
            // holding that lock, such as CloneEffect.
            lock (CreateResourceLock)
                result = Content.Load<Effect>(effectName);
            return result;
        }

        protected Effect CloneEffect(Effect effect)
        {
            Effect result;
            // Cloning takes the same lock as LoadEffect.
            lock (CreateResourceLock)
                result = effect.Clone(GraphicsDevice);
            return result;
        }
    }
}
