/*
 * Materials set device state around drawing through a Begin/End pair. The base material applies
 * its vertex declaration. An effect material also starts the first pass of its effect, optionally
 * on a private clone with a chosen technique. A delegate material either wraps another material or
 * uses its own declaration, and it runs handler arrays after beginning and before ending. Every
 * material gets an id drawn from a shared counter.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework.Graphics;

namespace Labyrinth.Render {
    public class Material : IDisposable {
        static int _NextMaterialID = 0;

        public readonly int              MaterialID;
        public readonly VertexDeclaration VertexDeclaration;

        protected bool _IsDisposed;

        public Material (
            VertexDeclaration vertexDeclaration
        ) {
            // The interlocked increment keeps ids unique across threads; the first id is 1.
            MaterialID = Interlocked.Increment(ref _NextMaterialID);
            VertexDeclaration = vertexDeclaration;

            _IsDisposed = false;
        }

        public virtual void Begin (DeviceManager deviceManager) {
            deviceManager.Device.VertexDeclaration = VertexDeclaration;
        }

        public virtual void End (DeviceManager deviceManager) {
        }

        public virtual void Dispose () {
            _IsDisposed = true;
        }

        public bool IsDisposed {
            get {
                return _IsDisposed;
            }
        }
    }

    public class EffectMaterial : Material {
        public readonly Effect Effect;
        private readonly bool _OwnsEffect;

        public EffectMaterial (
            VertexDeclaration vertexDeclaration, Effect effect, 
            string techniqueName
        ) : base(vertexDeclaration) {
            // Naming a technique clones the effect, so setting its technique leaves the caller's
            // effect untouched; without a name, the given effect is shared and not owned.
            if (techniqueName != null) {
                Effect = effect.Clone(effect.GraphicsDevice);
                _OwnsEffect = true;
                Effect.CurrentTechnique = Effect.Techniques[techniqueName];
            } else {
                Effect = effect;
            }
        }

        public EffectMaterial (
            VertexDeclaration vertexDeclaration, Effect effect
        ) : this (vertexDeclaration, effect, null) {
        }

        public override void Begin (DeviceManager deviceManager) {
            base.Begin(deviceManager);

            // The effect must belong to the device being drawn on, or Begin and End throw.
            if (Effect.GraphicsDevice != deviceManager.Device)
                throw new InvalidOperationException();

            deviceManager.CurrentEffect = Effect;

            // Only pass 0 is used; End closes that pass and then the effect, in reverse order.
            Effect.Begin();
            Effect.CurrentTechnique.Passes[0].Begin();
        }

        public override void End (DeviceManager deviceManager) {
            if (Effect.GraphicsDevice != deviceManager.Device)
                throw new InvalidOperationException();

            Effect.CurrentTechnique.Passes[0].End();
            Effect.End();

            base.End(deviceManager);
        }

        public override void Dispose () {
            // Only the clone made in the constructor is this material's own to dispose.
            if (_OwnsEffect)
                Effect.Dispose();
            base.Dispose();
        }
    }

    public class DelegateMaterial : Material, IDerivedMaterial {
        public readonly Material      BaseMaterial;
        public readonly Action<DeviceManager>[] BeginHandlers;
        public readonly Action<DeviceManager>[] EndHandlers;

        public DelegateMaterial (
            VertexDeclaration vertexDeclaration, 
            Action<DeviceManager>[] beginHandlers, 
            Action<DeviceManager>[] endHandlers
        )
            : base(vertexDeclaration) {
            BeginHandlers = beginHandlers;
            EndHandlers = endHandlers;
        }

        /// <summary>
        /// The null declaration is never applied here, because Begin and End go to the base
        /// material whenever one is set.
        /// </summary>
        public DelegateMaterial (
            Material baseMaterial,
            Action<DeviceManager>[] beginHandlers,
            Action<DeviceManager>[] endHandlers
        )
            : this((VertexDeclaration)null, beginHandlers, endHandlers) {
            BaseMaterial = baseMaterial;
        }

        /// <summary>
        /// The base state is applied first, then the handlers, so they can adjust it; End runs the
        /// handlers first and restores the base last, mirroring Begin.
        /// </summary>
        public override void Begin (DeviceManager deviceManager) {
            if (BaseMaterial != null) {
                BaseMaterial.Begin(deviceManager);
            } else {
                base.Begin(deviceManager);
            }

            if (BeginHandlers != null) {
                foreach (var a in BeginHandlers)
                    a(deviceManager);
            }
        }

        public override void End (DeviceManager deviceManager) {
            if (EndHandlers != null) {
                foreach (var a in EndHandlers)
                    a(deviceManager);
            }

            if (BaseMaterial != null) {
                BaseMaterial.End(deviceManager);
            } else {
                base.End(deviceManager);
            }
        }

        Material IDerivedMaterial.BaseMaterial {
            get { return BaseMaterial; }
        }
    }
}
