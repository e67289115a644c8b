using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace Labyrinth.Render {
    /// <summary>
    /// Collects draw calls for one layer of a frame under one material. A new batch adds itself to
    /// its frame; disposing it only ends the adding, and the calls stay with the frame.
    /// </summary>
    public abstract class Batch : IDisposable {
        public readonly Frame    Frame;
        public readonly int      Layer;
        public readonly Material Material;

        protected Batch (Frame frame, int layer, Material material) {
            Frame = frame;
            Layer = layer;
            Material = material;
            frame.Add(this);
        }

        public virtual void Prepare () {
        }

        /// <summary>
        /// Begins the material, sends the calls to the device and ends the material.
        /// </summary>
        public abstract void Issue (DeviceManager manager);

        public void Dispose () {
        }
    }

    public class Frame : IDisposable {
        public readonly RenderManager RenderManager;

        private List<Batch> _Batches = new List<Batch>();

        public Frame (RenderManager renderManager) {
            RenderManager = renderManager;
        }

        public void Add (Batch batch) {
            lock (_Batches)
                _Batches.Add(batch);
        }

        /// <summary>
        /// Orders the batches by layer. The sort is stable, so batches sharing a layer keep the
        /// order they were created in.
        /// </summary>
        public void Prepare () {
            lock (_Batches)
                _Batches = _Batches.OrderBy(b => b.Layer).ToList();

            foreach (var batch in _Batches)
                batch.Prepare();
        }

        public void Draw () {
            var manager = RenderManager.DeviceManager;

            foreach (var batch in _Batches) {
                batch.Issue(manager);
                manager.CurrentEffect = null;
            }
        }

        public void Dispose () {
            _Batches.Clear();
        }
    }

    public class RenderManager {
        public readonly DeviceManager DeviceManager;

        public RenderManager (GraphicsDevice device) {
            DeviceManager = new DeviceManager(device);
        }

        public Frame CreateFrame () {
            return new Frame(this);
        }
    }

    /// <summary>
    /// The device being drawn on and the effect the current material has begun.
    /// </summary>
    public class DeviceManager {
        public readonly GraphicsDevice Device;
        public Effect CurrentEffect;

        public DeviceManager (GraphicsDevice device) {
            Device = device;
        }

        public EffectParameterCollection CurrentParameters {
            get {
                return CurrentEffect.Parameters;
            }
        }

        public void CommitChanges () {
            if (CurrentEffect != null)
                CurrentEffect.CommitChanges();
        }
    }

    public class DeviceLostException : Exception {
        public DeviceLostException () 
            : base("The graphics device was lost.") {
        }
    }

    public class ClearBatch : Batch {
        public readonly Color ClearColor;

        public ClearBatch (Frame frame, int layer, Color clearColor, Material material)
            : base(frame, layer, material) {
            ClearColor = clearColor;
        }

        public static void AddNew (Frame frame, int layer, Color clearColor, Material material) {
            new ClearBatch(frame, layer, clearColor, material);
        }

        public override void Issue (DeviceManager manager) {
            Material.Begin(manager);
            manager.Device.Clear(ClearColor);
            Material.End(manager);
        }
    }

    /// <summary>
    /// Keeps released lists for reuse. Lists longer than maxItemCapacity are dropped instead of
    /// kept, and at most poolCapacity lists are held.
    /// </summary>
    public class ListPool<T> {
        public readonly int PoolCapacity, InitialItemCapacity, MaxItemCapacity;

        private readonly Stack<List<T>> _Pool = new Stack<List<T>>();

        public ListPool (int poolCapacity, int initialItemCapacity, int maxItemCapacity) {
            PoolCapacity = poolCapacity;
            InitialItemCapacity = initialItemCapacity;
            MaxItemCapacity = maxItemCapacity;
        }

        public List<T> Allocate () {
            lock (_Pool)
                if (_Pool.Count > 0)
                    return _Pool.Pop();

            return new List<T>(InitialItemCapacity);
        }

        public void Release (ref List<T> list) {
            if (list == null)
                return;

            list.Clear();
            lock (_Pool)
                if ((_Pool.Count < PoolCapacity) && (list.Capacity <= MaxItemCapacity))
                    _Pool.Push(list);

            list = null;
        }
    }
}
