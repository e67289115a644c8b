/*
 * Loads an XACT audio engine plus every wave bank and sound bank in the settings file's folder,
 * and plays cues placed in 2D space around a listener. PlayCue only queues a sound into a locked
 * pending table and returns a Sound handle. Update runs on the main loop: it drains that table,
 * decides for each pending and active sound whether to play, pause, reposition or dispose it, and
 * fills a work queue. A worker thread then applies 3D positions, starts or pauses cues and updates
 * the engine. Distance-sorted sounds compete for a fixed number of playing slots, nearest first,
 * and global variable ramps advance on each Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using System.IO;
using Microsoft.Xna.Framework.Content;
using System.Threading;
using Squared.Util;

namespace Labyrinth.Framework {
    public class AudioManager : IDisposable {
        /// <summary>
        /// One instruction for the worker thread. A Position places the shared scratch emitter
        /// there; otherwise a cached Emitter is used. NeedsPlay starts or resumes, NeedsStop
        /// pauses, and neither only refreshes 3D placement.
        /// </summary>
        public struct WorkItem {
            public Cue Cue;
            public AudioEmitter Emitter;
            public Vector2? Position;
            public bool NeedsPlay;
            public bool NeedsStop;
        }

        /// <summary>
        /// IsPlaying records whether the manager has asked the cue to play; distance-sorted sounds
        /// start false and get a slot only in Update.
        /// </summary>
        public struct SoundInfo {
            public int ID;
            public Cue Cue;
            public IAudioEmitter Emitter;
            public Vector2? Position;
            public bool DistanceSort;
            public bool IsPlaying;
        }

        /// <summary>
        /// Returns the sign of the difference, so a sort orders thunks by ascending squared
        /// distance, nearest first.
        /// </summary>
        public sealed class DistanceComparer : IComparer<DistanceThunk> {
            public int Compare (DistanceThunk x, DistanceThunk y) {
                return Math.Sign(x.Distance - y.Distance);
            }
        }

        public struct DistanceThunk {
            public int ID;
            public float Distance;
        }

        /// <summary>
        /// Records that a cue name was found in a bank at load time; Cues is keyed by cue name
        /// alone.
        /// </summary>
        public struct CueToken {
            public readonly AudioManager AudioManager;
            public readonly string BankName;
            public readonly string CueName;

            public CueToken (AudioManager audioManager, string bankName, string cueName) {
                AudioManager = audioManager;
                BankName = bankName;
                CueName = cueName;
            }
        }

        /// <summary>
        /// Moves an engine variable, either global or on one cue, from its value at construction to
        /// NewValue over Duration seconds of Time.Seconds.
        /// </summary>
        public class VariableRamp {
            public readonly AudioManager AudioManager;
            public readonly string Name;
            public readonly float PreviousValue;
            public readonly float NewValue;
            public readonly float StartedWhen;
            public readonly float Duration;
            public readonly Interpolator<float> Interpolator;
            public readonly Cue Instance;
            private InterpolatorSource<float> _Data;

            private bool _Cancelled = false;

            public VariableRamp (AudioManager audioManager, string name, float newValue, float duration, Interpolator<float> interpolator) : this(audioManager, null, name, newValue, duration, interpolator) {
            }

            public VariableRamp (Cue instance, string name, float newValue, float duration, Interpolator<float> interpolator) : this(null, instance, name, newValue, duration, interpolator) {
            }

            public VariableRamp (AudioManager audioManager, Cue instance, string name, float newValue, float duration, Interpolator<float> interpolator) {
                AudioManager = audioManager;
                Instance = instance;
                Name = name;
                NewValue = newValue;
                Duration = duration;
                Interpolator = interpolator;
                StartedWhen = (float)Time.Seconds;

                // Two-point source: index 0 yields the start value and any index of 1 or more
                // yields the target, so the interpolator blends between them at position age /
                // Duration. The lambda reads PreviousValue only when it is called, so it sees the
                // value assigned below.
                _Data = _Data ?? new InterpolatorSource<float>((i) => {
                    if (i < 1)
                        return PreviousValue;
                    else
                        return NewValue;
                });

                // If the variable can't be read, the ramp starts from 0.
                try {
                    if (Instance != null)
                        PreviousValue = Instance.GetVariable(name);
                    else
                        PreviousValue = audioManager.Engine.GetGlobalVariable(name);
                } catch {
                    PreviousValue = 0;
                }
            }

            /// <summary>
            /// Returns true when cancelled or finished, which tells UpdateRamps to drop the ramp.
            /// With Duration 2 and a linear interpolator from 0 to 10, age 1 gives 5. The clamp
            /// keeps results inside the start-to-target range, so late calls past the end settle on
            /// the target.
            /// </summary>
            public bool Update () {
                if (_Cancelled)
                    return true;

                var age = (float)(Time.Seconds - StartedWhen);
                var newValue = Interpolator(_Data, 0, age / Duration);
                newValue = MathHelper.Clamp(
                    newValue, Math.Min(PreviousValue, NewValue), 
                    Math.Max(PreviousValue, NewValue)
                );

                if (Instance != null) {
                    // A cue variable is written only while the cue is live and playing, and write
                    // errors are ignored so a ramp can outlive its cue.
                    if (!Instance.IsDisposed && !Instance.IsStopped && Instance.IsPlaying) {
                        try
                        {
                            Instance.SetVariable(Name, newValue);
                        }
                        catch
                        {
                        }
                    }
                } else {
                    try {
                        AudioManager.Engine.SetGlobalVariable(Name, newValue);
                    } catch {
                    }
                }

                return (age > Duration);
            }

            public void Cancel () {
                _Cancelled = true;
            }
        }

        /// <summary>
        /// The indexer reads and writes engine global variables directly. BeginRamp registers the
        /// ramp in ActiveRamps so each Update advances it; without an interpolator it ramps
        /// linearly.
        /// </summary>
        public class VariableThunk {
            public readonly AudioManager AudioManager;

            public VariableThunk (AudioManager audioManager) {
                AudioManager = audioManager;
            }

            public float this [string name] {
                get {
                    return AudioManager.Engine.GetGlobalVariable(name);
                }
                set {
                    AudioManager.Engine.SetGlobalVariable(name, value);
                }
            }

            public VariableRamp BeginRamp (string name, float newValue, float duration) {
                return BeginRamp(name, newValue, duration, new Interpolator<float>(Interpolators<float>.Linear));
            }

            public VariableRamp BeginRamp (string name, float newValue, float duration, Interpolator<float> interpolator) {
                var result = new VariableRamp(AudioManager, name, newValue, duration, interpolator);

                AudioManager.ActiveRamps.Add(result);

                return result;
            }
        }

        /// <summary>
        /// At most this many distance-sorted sounds are asked to play at once; the rest are paused.
        /// </summary>
        public static Constant<int> DistanceSortedPlayLimit = 16;

        public Dictionary<string, WaveBank> WaveBanks = new Dictionary<string, WaveBank>();
        public Dictionary<string, SoundBank> SoundBanks = new Dictionary<string, SoundBank>();
        public Dictionary<string, CueToken> Cues = new Dictionary<string, CueToken>();
        /// <summary>
        /// Keyed by reference identity, so each game emitter object gets one reused XNA emitter
        /// regardless of its Equals. FlushEmitterCache drops them all.
        /// </summary>
        private Dictionary<IAudioEmitter, AudioEmitter> _EmitterCache = new Dictionary<IAudioEmitter, AudioEmitter>(new ReferenceComparer<IAudioEmitter>());
        /// <summary>
        /// Written by PlayCue from any thread under a lock on itself, then moved into _ActiveSounds
        /// by Update.
        /// </summary>
        private Dictionary<int, SoundInfo> _PendingSounds = new Dictionary<int, SoundInfo>();
        private Dictionary<int, SoundInfo> _ActiveSounds = new Dictionary<int, SoundInfo>();
        private List<DistanceThunk> _DistanceList = new List<DistanceThunk>();
        private DistanceComparer _DistanceComparer = new DistanceComparer();
        /// <summary>
        /// IDs to dispose at the end of Update, collected so _ActiveSounds isn't changed while it
        /// is enumerated; DisposeSound also adds here.
        /// </summary>
        private UnorderedList<int> _KillList = new UnorderedList<int>();
        private UnorderedList<WorkItem> _WorkQueue = new UnorderedList<WorkItem>();

        public Game Game;
        public string SettingsPath;
        public AudioEngine Engine;
        public IAudioListener Listener;
        private AudioListener _Listener;
        private AudioEmitter _ScratchEmitter;
        private int _NextID = 0;
        private float _SoundVolume, _MusicVolume;
        private VariableThunk _VariableThunk;
        private WorkerThread _UpdateThread;

        internal UnorderedList<VariableRamp> ActiveRamps = new UnorderedList<VariableRamp>();

        public AudioManager (Game game, string settingsPath) {
            Game = game;
            SettingsPath = settingsPath;
            _VariableThunk = new VariableThunk(this);
        }

        public void FlushEmitterCache () {
            _EmitterCache.Clear();
        }

        public void LoadContent () {
            // Unload any existing audio engine state and reload banks
            if (Engine != null)
                DisposeContent();

            // A failed engine construction is retried once after half a second; a second failure
            // propagates.
            try
            {
                Engine = new AudioEngine(SettingsPath);
            }
            catch
            {
                System.Threading.Thread.Sleep(500);
                Engine = new AudioEngine(SettingsPath);
            }

            var path = Path.GetDirectoryName(SettingsPath);

            // Each wave bank is first opened in memory; on InvalidOperationException it is opened
            // as a streaming bank at offset 0 with packet size 16.
            foreach (var filename in Directory.GetFiles(path, "*.xwb")) {
                WaveBank bank = null;
                try
                {
                    bank = new WaveBank(Engine, filename);
                }
                catch (InvalidOperationException)
                {
                    bank = new WaveBank(Engine, filename, 0, 16);
                }
                WaveBanks.Add(Path.GetFileNameWithoutExtension(filename), bank);
            }

            foreach (var filename in Directory.GetFiles(path, "*.xsb")) {
                // The Xbox 360 toolchain doesn't generate an XACT soundbank file that exposes cue names properly
                //  so we do a quick binary parse of the file here to extract the names of all the sounds.
                var names = new List<string>();
                var fi = new FileInfo(filename);
                using (var buffer = BufferPool<byte>.Allocate((int)fi.Length)) {
                    using (var fs = fi.OpenRead()) {
                        fs.Read(buffer.Data, 0, (int)fi.Length);
                    }

                    // We search for strings backwards from the end of the file (totally arbitrary) until we fail to find a string
                    //  then we stop.
                    int end = (int)fi.Length - 1;
                    // Bytes 32 to 126 count as text; a zero byte closes the run after it into a
                    // name, and any other non-text byte ends the scan. For a file ending 0 'a' 'b'
                    // 0, the last zero only sets end, and the earlier zero yields the two-byte
                    // name "ab". Adjacent zeros produce no empty names because of the i != end
                    // check.
                    for (int i = (int)fi.Length - 1; i >= 0; i--) {
                        byte c = buffer.Data[i];
                        if ((c == 0) || (c > 126) || (c < 32)) {
                            if (i != end)
                                names.Add(Encoding.ASCII.GetString(buffer.Data, i + 1, (end - i) - 1));

                            end = i;

                            if (c != 0)
                                break;
                        }
                    }
                }

                var sb = new SoundBank(Engine, filename);
                var bankName = Path.GetFileNameWithoutExtension(filename);
                SoundBanks.Add(bankName, sb);
                // Each candidate string is checked by really creating the cue. Strings that aren't
                // cues throw and are skipped, and a name already added from another bank makes Add
                // throw, so the first bank keeps it.
                foreach (string cueName in names) {
                    try {
                        var cue = sb.GetCue(cueName);
                        cue.Dispose();
                        Cues.Add(cueName, new CueToken(this, bankName, cueName));
                    } catch (Exception) {
                    }
                }
            }

            // The stored volumes are pushed into the new engine's categories, and the broadcast
            // lets listeners react to the reload.
            Engine.Update();
            SoundVolume = _SoundVolume;
            MusicVolume = _MusicVolume;
            Game.EventBus.Broadcast(Game, "AudioReloaded", null);
        }

        public void Initialize () {
            // Volumes are set before LoadContent because LoadContent writes them into the engine.
            _SoundVolume = _MusicVolume = 0.5f;

            LoadContent();

            _Listener = new AudioListener();
            _ScratchEmitter = new AudioEmitter();
            _ScratchEmitter.Up = new Vector3(0, 1, 0);
            _ScratchEmitter.Forward = new Vector3(0, 0, -1);
            // This emitter is handed to the worker via Tag and is the one repositioned for every
            // Position-based work item. Update needs _UpdateThread, so Initialize must run first.
            var tempEmitter = new AudioEmitter();
            tempEmitter.Up = new Vector3(0, 1, 0);
            tempEmitter.Forward = new Vector3(0, 0, -1);

            _UpdateThread = new WorkerThread(UpdateThreadFunc, ThreadPriority.Highest);
            _UpdateThread.Tag = tempEmitter;
        }

        public float SoundVolume {
            get {
                return _SoundVolume;
            }
            set {
                _SoundVolume = value;
                // The setter writes to the engine immediately, so it needs a loaded Engine.
                Engine.GetCategory("Sound").SetVolume(value);
            }
        }

        public float MusicVolume {
            get {
                return _MusicVolume;
            }
            set {
                _MusicVolume = value;
                Engine.GetCategory("Music").SetVolume(value);
            }
        }

        public VariableThunk GlobalVariables {
            get {
                return _VariableThunk;
            }
        }

        /// <summary>
        /// Refreshes the cached emitter from the game emitter's current 2D position and velocity at
        /// z = 0, facing along x by its Facing value; null gives null.
        /// </summary>
        protected AudioEmitter GetEmitter (IAudioEmitter emitter) {
            if (emitter == null)
                return null;

            AudioEmitter result;
            if (!_EmitterCache.TryGetValue(emitter, out result)) {
                result = new AudioEmitter();
                _EmitterCache[emitter] = result;
            }
            result.Position = new Vector3(emitter.Position, 0);
            result.Velocity = new Vector3(emitter.Velocity, 0);
            result.Up = new Vector3(0, 1, 0);
            result.Forward = new Vector3(emitter.Facing, 0, 0);
            return result;
        }

        public Sound PlayCue (string bankName, string cueName) {
            return PlayCue(bankName, cueName, null, null, false);
        }
        
        public Sound PlayCue (string bankName, string cueName, IAudioEmitter emitter) {
            return PlayCue(bankName, cueName, emitter, null, false);
        }

        public Sound PlayCue (string bankName, string cueName, Vector2 position) {
            return PlayCue(bankName, cueName, null, position, false);
        }

        /// <summary>
        /// A missing bank or cue returns a default Sound without using an ID. Otherwise IDs
        /// increase by one per queued sound, and nothing plays until the next Update.
        /// </summary>
        public Sound PlayCue (string bankName, string cueName, IAudioEmitter emitter, Vector2? position, bool distanceSort) {
            SoundBank bank;
            if (!SoundBanks.TryGetValue(bankName, out bank))
                return new Sound();

            Cue cue;
            try {
                cue = bank.GetCue(cueName);
            } catch {
                return new Sound();
            }
            var sound = new Sound(this, _NextID++);

            var si = new SoundInfo {
                Cue = cue,
                ID = sound.ID,
                Position = position,
                Emitter = emitter,
                DistanceSort = distanceSort,
                IsPlaying = false
            };

            // Locked because sounds may be queued from other threads; Update takes the pending
            // sounds out under the same lock.
            lock (_PendingSounds)
                _PendingSounds[sound.ID] = si;

            return sound;
        }

        public void Update () {
            // Waits for the worker's previous pass, so _WorkQueue and the engine aren't touched by
            // both threads while the queue is refilled.
            _UpdateThread.WaitForPendingWork();

            var playPosition = Vector2.Zero;

            // With no listener, distances are measured from the origin and the engine listener
            // keeps its last settings.
            if (Listener != null) {
                _Listener.Up = new Vector3(0, 1, 0);
                _Listener.Forward = new Vector3(0, 0, -1);
                playPosition = Listener.Position;
                _Listener.Position = new Vector3(playPosition, 0);
                _Listener.Velocity = new Vector3(Listener.Velocity, 0);
            }

            KeyValuePair<int, SoundInfo>[] pendingSounds;
            lock (_PendingSounds) {
                // Snapshot and clear under the lock; cues queued after this point wait for the
                // next Update.
                pendingSounds = _PendingSounds.ToArray();
                _PendingSounds.Clear();
            }

            _DistanceList.Clear();

            // Only collects distance-sorted pending sounds for sorting. They enter _ActiveSounds
            // in the later pending pass, before the slot loop looks them up by ID.
            foreach (var kvp in pendingSounds) {
                var si = kvp.Value;

                if (si.Cue.IsDisposed)
                    continue;

                if (si.DistanceSort) {
                    var position = playPosition;

                    if (si.Position.HasValue)
                        position = si.Position.Value;
                    else if (si.Emitter != null)
                        position = si.Emitter.Position;

                    _DistanceList.Add(new DistanceThunk { ID = kvp.Key, Distance = (position - playPosition).LengthSquared() });
                }
            }

            WorkItem workItem;

            // Active sounds fall into four cases: a disposed cue is killed; a distance-sorted cue
            // not yet stopped (paused ones included) joins the distance list; a stopped cue is
            // disposed; anything else gets a refresh-only work item.
            foreach (var kvp in _ActiveSounds) {
                var si = kvp.Value;

                if (si.Cue.IsDisposed) {
                    _KillList.Add(kvp.Key);
                    continue;
                }

                // A distance-sorted cue paused by the limit below is not stopped; one that has
                // finished playing is disposed like any other.
                if (si.DistanceSort && !si.Cue.IsStopped) {
                    var position = playPosition;

                    if (si.Position.HasValue)
                        position = si.Position.Value;
                    else if (si.Emitter != null)
                        position = si.Emitter.Position;

                    _DistanceList.Add(new DistanceThunk { ID = kvp.Key, Distance = (position - playPosition).LengthSquared() });
                    continue;
                } else if (si.Cue.IsStopped) {
                    si.Cue.Dispose();
                    _KillList.Add(kvp.Key);
                    continue;
                }

                workItem = new WorkItem {
                    Cue = si.Cue,
                    Position = si.Position
                };

                if (si.Emitter != null)
                    workItem.Emitter = GetEmitter(si.Emitter);

                _WorkQueue.Add(workItem);
            }

            foreach (var kvp in pendingSounds) {
                var si = kvp.Value;

                if (si.Cue.IsDisposed)
                    continue;

                // si is a struct copy, so IsPlaying is set before it is written back into
                // _ActiveSounds below.
                if (!si.DistanceSort) {
                    workItem = new WorkItem {
                        Cue = si.Cue,
                        Position = si.Position,
                        NeedsPlay = true
                    };
                    if (si.Emitter != null)
                        workItem.Emitter = GetEmitter(si.Emitter);

                    _WorkQueue.Add(workItem);
                    si.IsPlaying = true;
                }

                _ActiveSounds[kvp.Key] = si;
            }

            // Nearest first, the first DistanceSortedPlayLimit entries should play. With 20
            // candidates, indices 0 to 15 play and 16 to 19 pause; a paused sound that moves into
            // a slot gets NeedsPlay, which resumes it.
            _DistanceList.Sort(_DistanceComparer);

            var count = _DistanceList.Count;
            var maxCount = (int)DistanceSortedPlayLimit;

            for (int i = 0; i < count; i++) {
                int id = _DistanceList[i].ID;

                SoundInfo si;
                if (!_ActiveSounds.TryGetValue(id, out si))
                    continue;

                workItem = new WorkItem {
                    Cue = si.Cue,
                    Position = si.Position
                };

                if (si.Emitter != null)
                    workItem.Emitter = GetEmitter(si.Emitter);

                var shouldBePlaying = (i < maxCount);
                // Only a change of state queues a play or stop item. Sounds keeping a slot get a
                // refresh item, and sounds staying out of one get nothing.
                if (shouldBePlaying != si.IsPlaying) {
                    if (shouldBePlaying)
                        workItem.NeedsPlay = true;
                    else
                        workItem.NeedsStop = true;

                    _WorkQueue.Add(workItem);
                    si.IsPlaying = shouldBePlaying;
                    _ActiveSounds[id] = si;
                } else if (shouldBePlaying) {
                    _WorkQueue.Add(workItem);
                }
            }

            _DistanceList.Clear();

            // TryGetValue skips IDs that are already gone, such as an ID added to the list twice.
            foreach (var key in _KillList) {
                SoundInfo si;
                if (_ActiveSounds.TryGetValue(key, out si)) {
                    si.Cue.Dispose();
                    _ActiveSounds.Remove(key);
                }
            }

            _KillList.Clear();

            UpdateRamps();

            // As soon as we have any work queued, update the audio engine on its own thread
            _UpdateThread.RequestWork();
        }

        /// <summary>
        /// The list enumerator's RemoveCurrent drops finished ramps during the walk.
        /// </summary>
        public void UpdateRamps () {
            using (var e = ActiveRamps.GetEnumerator()) {
                while (e.MoveNext()) {
                    if (e.Current.Update())
                        e.RemoveCurrent();
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. Position items reuse the single tagged emitter, moving it
        /// before each Apply3D. Exceptions are swallowed per item, so one bad cue doesn't stop the
        /// rest. The queue is cleared and the engine updated only after every item is processed.
        /// </summary>
        protected void UpdateThreadFunc (WorkerThread thread) {
            var emitter = thread.Tag as AudioEmitter;
            var listener = _Listener;
            int playCount = 0, stopCount = 0, skipCount = 0;

            foreach (var workItem in _WorkQueue) {
                if (workItem.Cue.IsDisposed)
                    continue;

                try {
                    if (workItem.Position.HasValue) {
                        emitter.Position = new Vector3(workItem.Position.Value, 0);

                        workItem.Cue.Apply3D(listener, emitter);
                    } else if (workItem.Emitter != null) {
                        workItem.Cue.Apply3D(listener, workItem.Emitter);
                    }

                    if (workItem.NeedsPlay) {
                        if (workItem.Cue.IsPaused)
                            workItem.Cue.Resume();
                        else
                            workItem.Cue.Play();
                        playCount += 1;
                    } else if (workItem.NeedsStop) {
                        workItem.Cue.Pause();
                        stopCount += 1;
                    } else {
                        skipCount += 1;
                    }
                } catch {
                }
            }

            _WorkQueue.Clear();
            Engine.Update();
        }

        /// <summary>
        /// Releases cues, banks, the cue index and the engine in that order; any exception silently
        /// abandons the remaining steps. LoadContent calls this before reloading.
        /// </summary>
        public void DisposeContent () {
            try {

                ActiveRamps.Clear();

                foreach (var kvp in _PendingSounds) {
                    var si = kvp.Value;
                    si.Cue.Dispose();
                }

                foreach (var kvp in _ActiveSounds) {
                    var si = kvp.Value;
                    si.Cue.Dispose();
                }

                _PendingSounds.Clear();
                _ActiveSounds.Clear();

                foreach (var sb in SoundBanks.Values)
                    sb.Dispose();

                SoundBanks.Clear();

                foreach (var wb in WaveBanks.Values)
                    wb.Dispose();

                WaveBanks.Clear();

                Cues.Clear();

                Engine.Dispose();
            } catch {
            }
        }

        public void Dispose () {
            // The worker is stopped first so it isn't using the engine while content is released.
            _UpdateThread.Dispose();
            DisposeContent();
        }

        /// <summary>
        /// A pending sound counts as playing even if it is distance-sorted and may not get a slot.
        /// </summary>
        internal bool IsSoundPlaying (int ID) {
            if (_PendingSounds.ContainsKey(ID))
                return true;

            SoundInfo si;
            if (!_ActiveSounds.TryGetValue(ID, out si))
                return false;

            return si.IsPlaying;
        }

        internal Cue GetSoundCue (int ID) {
            SoundInfo si;
            if (!_ActiveSounds.TryGetValue(ID, out si))
                return null;

            return si.Cue;
        }

        internal bool IsSoundDisposed (int ID) {
            return !_ActiveSounds.ContainsKey(ID) && !_PendingSounds.ContainsKey(ID);
        }

        /// <summary>
        /// Disposal is deferred to the next Update through the kill list; IDs still only pending
        /// are not affected.
        /// </summary>
        internal void DisposeSound (int ID) {
            if (_ActiveSounds.ContainsKey(ID))
                _KillList.Add(ID);
        }
    }
}
