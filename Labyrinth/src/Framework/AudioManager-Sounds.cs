/*
 * Gives sounds a place to be heard from and a handle to control them by. SimpleEmitter holds set
 * values, while BoundsEmitter works out its position from its bounds and the audio manager's
 * listener each time it is read. Sound is a manager and an ID; every query and its disposal go to
 * the manager, and a default Sound, having no manager, counts as disposed. LoopingCue keeps one
 * Sound, starting a new cue only when that sound is disposed, and ramps variables on its cue
 * through ramps added to the manager's ActiveRamps list.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Squared.Util;

namespace Labyrinth.Framework {
    public class SimpleEmitter : IAudioEmitter {
        public Vector2 Position {
            get;
            set;
        }

        public Vector2 Velocity {
            get;
            set;
        }

        public int Facing {
            get;
            set;
        }
    }
    
    public class BoundsEmitter : IAudioEmitter {
        public readonly AudioManager Audio;
        public Squared.Game.Bounds Bounds;

        public BoundsEmitter (AudioManager audio) {
            Audio = audio;
        }

        Vector2 IAudioEmitter.Position {
            get {
                return ComputePosition(Audio, ref Bounds);
            }
        }

        /// <summary>
        /// Clamps the listener's position into the bounds axis by axis, giving the point of the
        /// bounds nearest the listener: for bounds (0,0)-(10,10) and a listener at (15,5) the
        /// result is (10,5), and a listener inside the bounds gets its own position. With no
        /// listener the result is zero.
        /// </summary>
        public static Vector2 ComputePosition (AudioManager audio, ref Squared.Game.Bounds emitter) {
            if (audio.Listener == null)
                return Vector2.Zero;

            var result = emitter.Center;

            var p = audio.Listener.Position;

            if (p.X >= emitter.TopLeft.X && p.X <= emitter.BottomRight.X)
                result.X = p.X;
            else if (p.X < emitter.TopLeft.X)
                result.X = emitter.TopLeft.X;
            else if (p.X > emitter.BottomRight.X)
                result.X = emitter.BottomRight.X;

            if (p.Y >= emitter.TopLeft.Y && p.Y <= emitter.BottomRight.Y)
                result.Y = p.Y;
            else if (p.Y < emitter.TopLeft.Y)
                result.Y = emitter.TopLeft.Y;
            else if (p.Y > emitter.BottomRight.Y)
                result.Y = emitter.BottomRight.Y;

            return result;
        }

        public Vector2 Velocity {
            get;
            set;
        }

        public int Facing {
            get;
            set;
        }
    }
    
    public class LoopingCue : IDisposable {
        public readonly AudioManager    Audio;
        public readonly string          BankName;
        public readonly string          CueName;
        public readonly IAudioEmitter   Emitter;

        protected Sound                 _ActiveSound;

        public LoopingCue (AudioManager audio, IAudioEmitter emitter, string bankName, string cueName) {
            Audio = audio;
            BankName = bankName;
            CueName = cueName;
            Emitter = emitter;
        }

        /// <summary>
        /// A LoopingCue starts with a default Sound, which counts as disposed, so the first Play
        /// starts the cue; while the sound is still live, Play does nothing.
        /// </summary>
        public void Play () {
            if (_ActiveSound.IsDisposed)
                _ActiveSound = Audio.PlayCue(BankName, CueName, Emitter);
        }

        public void Stop () {
            _ActiveSound.Dispose();
        }

        public void BeginRamp (string name, float newValue, float duration) {
            BeginRamp(name, newValue, duration, new Interpolator<float>(Interpolators<float>.Linear));
        }
        
        public Cue GetCue () {
            return Audio.GetSoundCue(_ActiveSound.ID);
        }

        /// <summary>
        /// When the manager has no cue for the active sound, no ramp is made.
        /// </summary>
        public void BeginRamp (string name, float newValue, float duration, Interpolator<float> interpolator) {
            var cue = GetCue();
            if (cue == null)
                return;

            var ramp = new AudioManager.VariableRamp(
                cue, name, newValue, duration, interpolator
            );

            Audio.ActiveRamps.Add(ramp);
        }

        public void Dispose () {
            _ActiveSound.Dispose();
        }
    }

    public struct Sound : IDisposable {
        public readonly AudioManager AudioManager;
        public readonly int ID;

        public Sound (AudioManager audioManager, int id) {
            AudioManager = audioManager;
            ID = id;
        }

        public bool IsPlaying {
            get {
                return AudioManager.IsSoundPlaying(ID);
            }
        }

        /// <summary>
        /// A default Sound has no manager, so it counts as disposed and Dispose does nothing.
        /// </summary>
        public bool IsDisposed {
            get {
                if (AudioManager == null)
                    return true;

                return AudioManager.IsSoundDisposed(ID);
            }
        }

        public void Dispose () {
            if (AudioManager == null)
                return;

            AudioManager.DisposeSound(ID);
        }
    }
}
