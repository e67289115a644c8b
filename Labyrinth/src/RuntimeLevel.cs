/*
 * Builds the live state of a level from its stored data, keeps the part near the camera updated
 * each frame, and answers name lookups and collision queries against it. FromLevel picks a script
 * subclass by name and constructs it, which fills the tile layers, geometry, entities, nodes and
 * regions and wraps three of those collections in update managers. Initialize is a separate call
 * that readies those objects afterwards. Objects queued through AddNewObject and RemoveObject
 * change the collections only when FlushLists runs at the end of Update. ResolveObject maps stored
 * level objects to their runtime counterparts for the indexer, FlushLists and ObjectBoundsChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Squared.Game;
using Squared.Util;
using Microsoft.Xna.Framework;
using System.Reflection;
using EventInfo = Squared.Util.Event.EventInfo;
using Squared.Util.Event;
using Labyrinth.Framework;

namespace Labyrinth {
    public class RuntimeLevel : IDisposable {
        /// <summary>
        /// Fraction of the camera's width and height passed to Expand in Update; with this 0.5 and
        /// an 800x600 camera, Expand receives 400 and 300.
        /// </summary>
        public static Constant<float> WakeRegionMargin = 0.5f;

        public Level Level;
        public Game Game;

        public Players Players;

        public RuntimeLayerList Layers = new RuntimeLayerList();
        public RuntimeGeometryList Geometry = new RuntimeGeometryList();
        public RuntimeEntityList Entities = new RuntimeEntityList();
        public RuntimeNodeList Nodes = new RuntimeNodeList();
        public RuntimeRegionList Regions = new RuntimeRegionList();

        public EventBus EventBus = new EventBus();
        public DrawFlags ForcedDrawFlags;
        public ScalableTimeProvider LocalTime;

        public UpdateManager<IRuntimeGeometry> GeometryUpdater;
        public UpdateManager<RuntimeEntity> EntityUpdater;
        public UpdateManager<RuntimeRegion> RegionUpdater;

        /// <summary>
        /// Pending additions and removals, applied and emptied by FlushLists.
        /// </summary>
        protected List<object> _AddList = new List<object>();
        protected List<object> _KillList = new List<object>();
        /// <summary>
        /// Objects registered through Using, disposed and forgotten at the start of Dispose.
        /// </summary>
        protected List<IDisposable> _DisposeList = new List<IDisposable>();

        /// <summary>
        /// Looks up Labyrinth.Scripts.&lt;Script&gt; in this assembly and falls back to
        /// RuntimeLevel when Script is null, blank or names no type, since GetType is told not to
        /// throw. The constructor search includes NonPublic because the (Game, Level) constructor
        /// here is protected.
        /// </summary>
        public static RuntimeLevel FromLevel (Game game, Level level) {
            RuntimeLevel result;
            Type levelType = null;
            
            if ((level.Script != null) && (level.Script.Trim().Length > 0)) {
                string levelTypeName = String.Format("Labyrinth.Scripts.{0}", level.Script);
                levelType = Assembly.GetExecutingAssembly().GetType(levelTypeName, false);
            }

            if (levelType == null)
                levelType = typeof(RuntimeLevel);

            var ctor = levelType.GetConstructor(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null, new Type[] { typeof(Game), typeof(Level) }, null
            );
            result = ctor.Invoke(new object[] { game, level }) as RuntimeLevel;

            return result;
        }

        /// <summary>
        /// Layers are built first and the update managers last, after every collection they wrap
        /// has been filled.
        /// </summary>
        protected RuntimeLevel (Game game, Level level) {
            Game = game;
            Level = level;
            LocalTime = new ScalableTimeProvider(game.GameTime);

            RecreateLayers();

            foreach (ILevelGeometry geometry in level.Geometry.Values) {
                // Recreate depends on GetRuntimeGeometry returning this same instance until
                // InvalidateRuntimeGeometry is called, so it can remove it before building a new
                // one.
                Geometry.Add(geometry.GetRuntimeGeometry(this));
            }
            foreach (LevelEntity entity in level.Entities.Values) {
                Entities.Add(entity.GetRuntimeEntity(this));
            }
            foreach (LevelNode node in level.Nodes.Values) {
                // Nodes are stored as the level objects themselves, with no runtime wrapper.
                Nodes.Add(node);
            }
            foreach (LevelRegion region in level.Regions.Values) {
                Regions.Add(new RuntimeRegion(this, region));
            }

            GeometryUpdater = new Labyrinth.Framework.UpdateManager<IRuntimeGeometry>(Geometry);
            EntityUpdater = new Labyrinth.Framework.UpdateManager<RuntimeEntity>(Entities);
            RegionUpdater = new UpdateManager<RuntimeRegion>(Regions);
        }

        /// <summary>
        /// Combines entities, geometry and tiles; regions and nodes are left out. With nothing to
        /// combine, the result stays inverted, from (MaxValue, MaxValue) to (MinValue, MinValue).
        /// </summary>
        public Bounds ComputeBounds () {
            Vector2 topLeft = new Vector2(float.MaxValue, float.MaxValue),
                bottomRight = new Vector2(float.MinValue, float.MinValue);

            foreach (var e in Entities) {
                ComputeMinMax(ref topLeft, ref bottomRight, e.Bounds);
            }

            foreach (var g in Geometry) {
                ComputeMinMax(ref topLeft, ref bottomRight, g.Bounds);
            }

            foreach (var layer in Layers) {
                foreach (var t in layer) {
                    ComputeMinMax(ref topLeft, ref bottomRight, t.Bounds);
                }
            }

            return new Bounds(topLeft, bottomRight);
        }

        /// <summary>
        /// Widens the running box; min (10,5) with a top-left of (3,8) becomes (3,5).
        /// </summary>
        protected void ComputeMinMax (ref Vector2 min, ref Vector2 max, Bounds bounds) {
            min.X = Math.Min(min.X, bounds.TopLeft.X);
            min.Y = Math.Min(min.Y, bounds.TopLeft.Y);
            max.X = Math.Max(max.X, bounds.BottomRight.X);
            max.Y = Math.Max(max.Y, bounds.BottomRight.Y);
        }

        /// <summary>
        /// Geometry, then entities, then regions are updated within the widened camera bounds, and
        /// the queued changes are applied last.
        /// </summary>
        public virtual void Update (Camera camera) {
            var expandedBounds = camera.Bounds;
            expandedBounds = expandedBounds.Expand(
                camera.Bounds.Size.X * WakeRegionMargin,
                camera.Bounds.Size.Y * WakeRegionMargin
            );

            using (Game.Tokens.UpdateGeometry.Start())
                GeometryUpdater.Update(expandedBounds);
                
            // Batch mode skips entity updates, as Initialize skips entity initialization.
            if (!Game.BatchMode) {
                using (Game.Tokens.UpdateEntities.Start())
                    EntityUpdater.Update(expandedBounds);
            }

            using (Game.Tokens.UpdateRegions.Start())
                RegionUpdater.Update(expandedBounds);

            FlushLists();
        }

        protected void Using (IDisposable obj) {
            _DisposeList.Add(obj);
        }

        /// <summary>
        /// Rebuilds every layer in Level.Layers order, so a layer's position in Layers matches its
        /// level index, which Recreate reads through tile.Layer.Index. Tiles for which
        /// FromLevelTile returns null are left out.
        /// </summary>
        public void RecreateLayers () {
            Layers.Clear();

            foreach (LevelLayer levelLayer in Level.Layers) {
                var layer = new RuntimeLayer {
                    Level = this,
                };
                Layers.Add(layer);
                foreach (var tile in levelLayer) {
                    var runtimeTile = RuntimeTile.FromLevelTile(Game, layer, tile);
                    if (runtimeTile != null)
                        layer.Add(runtimeTile);
                }
            }
        }

        /// <summary>
        /// Queued only; nothing changes until FlushLists.
        /// </summary>
        public void AddNewObject (object obj) {
            _AddList.Add(obj);
        }

        public void RemoveObject (object obj) {
            _KillList.Add(obj);
        }

        /// <summary>
        /// Swaps the runtime object of a geometry, tile or entity for a freshly built one. Any
        /// other object type is ignored and nothing is broadcast or disposed.
        /// </summary>
        public void Recreate (object obj) {
            var geometry = obj as ILevelGeometry;
            var tile = obj as LevelTile;
            var entity = obj as LevelEntity;
            object before = null, after = null;

            if (geometry != null) {
                var runtimeGeometry = geometry.GetRuntimeGeometry(this);
                Geometry.Remove(runtimeGeometry);
                before = runtimeGeometry;

                geometry.InvalidateRuntimeGeometry();
                runtimeGeometry = geometry.GetRuntimeGeometry(this);
                Geometry.Add(runtimeGeometry);
                // Objects built here miss the Initialize pass, so the replacement is initialized
                // on the spot.
                runtimeGeometry.Initialize();
                after = runtimeGeometry;
            } else if (tile != null) {
                var layer = Layers[tile.Layer.Index];
                if (tile.RuntimeTile != null) {
                    before = tile.RuntimeTile;
                    layer.Remove(tile.RuntimeTile);
                    // Cleared so FromLevelTile sees no current runtime tile.
                    tile.RuntimeTile = null;
                }

                var t = RuntimeTile.FromLevelTile(Game, layer, tile);
                if (t != null) {
                    layer.Add(t);
                    after = t;
                }
            } else if (entity != null) {
                var runtimeEntity = entity.GetRuntimeEntity(this);
                Entities.Remove(runtimeEntity);
                before = runtimeEntity;

                entity.InvalidateRuntimeEntity();
                runtimeEntity = entity.GetRuntimeEntity(this);
                Entities.Add(runtimeEntity);
                runtimeEntity.Initialize();
                after = runtimeEntity;
            }

            // Subscribers to the old object receive the new one; a tile whose replacement is null
            // gets no event, yet the old tile is still disposed below.
            if (before != null && after != null)
                EventBus.Broadcast(before, "Recreated", after);

            if (before is IDisposable)
                (before as IDisposable).Dispose();
        }

        /// <summary>
        /// Returns runtime geometry, runtime entity, runtime tile or runtime region for the
        /// matching level types; anything else, including nodes and runtime objects, comes back
        /// unchanged.
        /// </summary>
        public object ResolveObject (object obj) {
            if (obj is ILevelGeometry) {
                obj = (obj as ILevelGeometry).GetRuntimeGeometry(this);
            } else if (obj is LevelEntity) {
                obj = (obj as LevelEntity).GetRuntimeEntity(this);
            } else if (obj is LevelTile) {
                obj = (obj as LevelTile).RuntimeTile;
            } else if (obj is LevelRegion) {
                obj = (obj as LevelRegion).RuntimeRegion;
            }

            return obj;
        }

        /// <summary>
        /// Lets the matching spatial collection refresh where it files the object after its bounds
        /// have moved; tiles and unknown types are not updated.
        /// </summary>
        public void ObjectBoundsChanged (object obj) {
            obj = ResolveObject(obj);

            if (obj is IRuntimeGeometry) {
                Geometry.UpdateItemBounds(obj as IRuntimeGeometry);
            } else if (obj is LevelNode) {
                Nodes.UpdateItemBounds(obj as LevelNode);
            } else if (obj is RuntimeEntity) {
                Entities.UpdateItemBounds(obj as RuntimeEntity);
            } else if (obj is RuntimeRegion) {
                Regions.UpdateItemBounds(obj as RuntimeRegion);
            }
        }

        /// <summary>
        /// Removals run before additions, so an object present at the start that is both removed
        /// and added in one frame is removed and then added back, ending up present. Items are
        /// resolved now, not when queued, and regions or tiles are skipped by both loops.
        /// </summary>
        public void FlushLists () {
            object robj;

            foreach (var kill in _KillList) {
                robj = ResolveObject(kill);
                if (robj is IRuntimeGeometry) {
                    Geometry.Remove(robj as IRuntimeGeometry);
                } else if (robj is LevelNode) {
                    Nodes.Remove(robj as LevelNode);
                } else if (robj is RuntimeEntity) {
                    Entities.Remove(robj as RuntimeEntity);
                }
            }

            foreach (var add in _AddList) {
                robj = ResolveObject(add);
                if (robj is IRuntimeGeometry) {
                    Geometry.Add(robj as IRuntimeGeometry);
                } else if (robj is LevelNode) {
                    Nodes.Add(robj as LevelNode);
                } else if (robj is RuntimeEntity) {
                    Entities.Add(robj as RuntimeEntity);
                }
            }

            _KillList.Clear();
            _AddList.Clear();
        }

        /// <summary>
        /// Player names are checked before level objects; an unknown name yields null.
        /// </summary>
        public object this[string name] {
            get {
                object result = null;

                if (Players != null) {
                    if (name == Players.Aram.Name)
                        return Players.Aram;
                    if (name == Players.Kimiya.Name)
                        return Players.Kimiya;
                }

                if (Level.GetObjectByName(name, out result)) {
                    result = ResolveObject(result);
                }

                return result;
            }
        }

        public virtual Vector2 SpawnLocation {
            get {
                return Level.DefaultSpawnLocation;
            }
        }

        /// <summary>
        /// Returns false without subscribing when the name resolves to nothing.
        /// </summary>
        public bool SubscribeToObject (string objectName, string eventType, EventSubscriber subscriber) {
            var obj = this[objectName];
            if (obj == null)
                return false;

            EventBus.Subscribe(obj, eventType, subscriber);
            return true;
        }

        /// <summary>
        /// Subscribes with a null source; OnLevelUnload must remove the same handler so a replaced
        /// level stops reacting to audio reloads.
        /// </summary>
        public virtual void OnLevelLoad (RuntimeLevel oldLevel) {
            EventBus.Broadcast(this, "Loaded", oldLevel);

            OnPlayBGM();
            Game.EventBus.Subscribe(null, "AudioReloaded", OnAudioReloaded);
        }

        public virtual void OnLevelUnload (RuntimeLevel newLevel) {
            Game.EventBus.Unsubscribe(null, "AudioReloaded", OnAudioReloaded);

            EventBus.Broadcast(this, "Unloaded", newLevel);
        }

        protected void OnAudioReloaded (EventInfo e) {
            OnPlayBGM();
        }

        /// <summary>
        /// Empty here; subclasses override it to start their music, and it reruns after every audio
        /// reload.
        /// </summary>
        protected virtual void OnPlayBGM () {
        }

        /// <summary>
        /// Copies the items whose bounds intersect the visitor's bounds into a pooled buffer, then
        /// visits them in order and stops at the first Visit that returns true. The buffer is sized
        /// to the whole collection, so every hit fits.
        /// </summary>
        protected bool ObstructionTest<T> (ICollisionVisitor visitor, SpatialCollection<T> sequence, ref ICollidable result) where T : class, IHasBounds, ICollidable {
            var bounds = visitor.GetBounds();
            SpatialCollection<T>.ItemInfo item = null;
            int j = 0;
            
            // Pool limits are adjusted on every call, before the allocation.
            if (BufferPool<T>.MaxPoolCount < 32) 
                BufferPool<T>.MaxPoolCount = 32;

            if (BufferPool<T>.MaxBufferSize > 1024)
                BufferPool<T>.MaxBufferSize = 1024;

            var buffer = BufferPool<T>.Allocate(sequence.Count);

            try {
                using (var e = sequence.GetItemsFromBounds(bounds)) {
                    while (e.GetNext(ref item)) {
                        if (Bounds.Intersect(ref bounds, ref item.Bounds)) {
                            buffer.Data[j] = item.Item;
                            j += 1;
                        }
                    }

                    for (int i = 0; i < j; i++) {
                        if (visitor.Visit(buffer.Data[i], ref result))
                            return true;
                    }
                }
            } finally {
                // Only the filled slots are cleared, so the returned buffer keeps no item
                // references, even after an early return.
                buffer.Clear(0, j);
                buffer.Dispose();
            }

            return false;
        }
        
        /// <summary>
        /// Geometry is tested before entities, and entities are skipped when geometry reports a
        /// hit. With no hit, whatever the visitors left in result is returned, which is null unless
        /// one set it.
        /// </summary>
        public ICollidable ObstructionTest (ICollisionVisitor visitor, ObstructionFlags flags) {
            ICollidable result = null;
            var bounds = visitor.GetBounds();

            if ((flags & ObstructionFlags.Geometry) == ObstructionFlags.Geometry) {
                if (ObstructionTest(visitor, Geometry, ref result))
                    return result;
            }
            if ((flags & ObstructionFlags.Entities) == ObstructionFlags.Entities) {
                if (ObstructionTest(visitor, Entities, ref result))
                    return result;
            }

            return result;
        }

        /// <summary>
        /// Disposes registered objects, then tiles, geometry and entities in that order. Regions
        /// and nodes are neither disposed nor cleared.
        /// </summary>
        public virtual void Dispose () {
            foreach (IDisposable obj in _DisposeList)
                obj.Dispose();

            _DisposeList.Clear();

            foreach (var layer in Layers)
                layer.Clear();
            Layers.Clear();

            // Only geometry that implements IDisposable is disposed.
            foreach (IRuntimeGeometry geom in Geometry) {
                if (geom is IDisposable)
                    (geom as IDisposable).Dispose();
            }
            Geometry.Clear();

            foreach (var entity in Entities) {
                if (entity != null)
                    ((IDisposable)entity).Dispose();
            }
            Entities.Clear();
        }

        public virtual void Draw (DrawFlags drawFlags) {
        }

        /// <summary>
        /// FromLevel does not call this, so the caller runs it once construction is done. Entities
        /// are skipped in batch mode, as in Update.
        /// </summary>
        public void Initialize () {
            foreach (var geom in Geometry) {
                geom.Initialize();
            }
            if (!Game.BatchMode) {
                foreach (var entity in Entities) {
                    entity.Initialize();
                }
            }
            foreach (var region in Regions) {
                region.Initialize();
            }
        }
    }
}
