// Stand-in for XNA 3.1's XACT audio (Microsoft.Xna.Framework.Audio): engine, banks and cues keep their state; no sound is made.
//
// Files (backslashes in paths are taken as '/'):
//   .xgs  text lines "category <name>", "global <name> = <value>" (global variables) and "instance <name> = <value>"
//         (cue variables with their initial values); blank lines and lines starting with '#' are skipped.
//   .xsb  a first line of any text ended by '\n', then each cue name followed by a NUL byte ("Title Screen\0Jump\0").
//   .xwb  any file.
// A cue plays from Play until it is disposed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Xna.Framework.Audio {
    public class AudioEngine : IDisposable {
        private readonly HashSet<string> _Categories = new HashSet<string>();
        private readonly Dictionary<string, float> _Globals = new Dictionary<string, float>();
        internal readonly Dictionary<string, float> InstanceVariables = new Dictionary<string, float>();

        public AudioEngine (string settingsFile) {
            foreach (var raw in File.ReadAllLines(settingsFile.Replace('\\', '/'))) {
                var line = raw.Trim();
                if ((line.Length == 0) || line.StartsWith("#"))
                    continue;
                int space = line.IndexOf(' ');
                var kind = (space < 0) ? line : line.Substring(0, space);
                var rest = (space < 0) ? "" : line.Substring(space + 1);
                int equals = rest.IndexOf('=');
                var name = ((equals < 0) ? rest : rest.Substring(0, equals)).Trim();
                var value = (equals < 0) ? 0f : float.Parse(rest.Substring(equals + 1).Trim(), System.Globalization.CultureInfo.InvariantCulture);
                if (kind == "category")
                    _Categories.Add(name);
                else if (kind == "global")
                    _Globals[name] = value;
                else if (kind == "instance")
                    InstanceVariables[name] = value;
                else
                    throw new InvalidDataException("Unknown line in " + settingsFile + ": " + line);
            }
        }

        public AudioCategory GetCategory (string name) {
            if (!_Categories.Contains(name))
                throw new InvalidOperationException("No audio category named " + name);
            return new AudioCategory();
        }

        public float GetGlobalVariable (string name) {
            float result;
            if (!_Globals.TryGetValue(name, out result))
                throw new InvalidOperationException("No global variable named " + name);
            return result;
        }

        public void SetGlobalVariable (string name, float value) {
            if (!_Globals.ContainsKey(name))
                throw new InvalidOperationException("No global variable named " + name);
            _Globals[name] = value;
        }

        public void Update () {
        }

        public void Dispose () {
        }
    }

    public struct AudioCategory {
        /// <summary>
        /// Only a negative volume is rejected and nothing is stored; XNA's AudioCategory.SetVolume
        /// changes the volume of the sounds in that category.
        /// </summary>
        public void SetVolume (float volume) {
            if (volume < 0)
                throw new ArgumentOutOfRangeException("volume");
        }
    }

    public class WaveBank : IDisposable {
        public WaveBank (AudioEngine audioEngine, string nonStreamingWaveBankFilename) {
            if (!File.Exists(nonStreamingWaveBankFilename.Replace('\\', '/')))
                throw new FileNotFoundException("Wave bank not found.", nonStreamingWaveBankFilename);
        }

        /// <summary>
        /// offset and packetsize are ignored and only the file's existence is checked, unlike XNA,
        /// which streams the wave data from that file.
        /// </summary>
        public WaveBank (AudioEngine audioEngine, string streamingWaveBankFilename, int offset, short packetsize)
            : this(audioEngine, streamingWaveBankFilename) {
        }

        public void Dispose () {
        }
    }

    public class SoundBank : IDisposable {
        private readonly AudioEngine _Engine;
        private readonly string[] _CueNames;

        public SoundBank (AudioEngine audioEngine, string filename) {
            _Engine = audioEngine;
            var text = Encoding.ASCII.GetString(File.ReadAllBytes(filename.Replace('\\', '/')));
            _CueNames = text.Substring(text.IndexOf('\n') + 1).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public Cue GetCue (string name) {
            if (Array.IndexOf(_CueNames, name) < 0)
                throw new ArgumentException("No cue named " + name);
            return new Cue(new Dictionary<string, float>(_Engine.InstanceVariables));
        }

        public void Dispose () {
        }
    }

    public sealed class Cue : IDisposable {
        private readonly Dictionary<string, float> _Variables;

        public bool IsPlaying { get; private set; }
        public bool IsPaused { get; private set; }
        public bool IsStopped { get; private set; }
        public bool IsDisposed { get; private set; }

        internal Cue (Dictionary<string, float> variables) {
            _Variables = variables;
        }

        public void Play () {
            if (IsPlaying || IsStopped || IsDisposed)
                throw new InvalidOperationException("A cue can be played only once.");
            IsPlaying = true;
        }

        public void Pause () {
            if (IsPlaying)
                IsPaused = true;
        }

        public void Resume () {
            IsPaused = false;
        }

        public void Apply3D (AudioListener listener, AudioEmitter emitter) {
            // Only null arguments are checked and the cue is left as it was; XNA's Apply3D
            // positions the cue's sound from the listener and emitter.
            if ((listener == null) || (emitter == null))
                throw new ArgumentNullException();
        }

        public float GetVariable (string name) {
            float result;
            if (!_Variables.TryGetValue(name, out result))
                throw new InvalidOperationException("No cue variable named " + name);
            return result;
        }

        public void SetVariable (string name, float value) {
            if (!_Variables.ContainsKey(name))
                throw new InvalidOperationException("No cue variable named " + name);
            _Variables[name] = value;
        }

        public void Dispose () {
            IsPlaying = IsPaused = false;
            IsStopped = IsDisposed = true;
        }
    }

    public class AudioEmitter {
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public Vector3 Up { get; set; }
        public Vector3 Forward { get; set; }

        public AudioEmitter () {
            Up = new Vector3(0, 1, 0);
            Forward = new Vector3(0, 0, -1);
        }
    }

    public class AudioListener {
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public Vector3 Up { get; set; }
        public Vector3 Forward { get; set; }

        public AudioListener () {
            Up = new Vector3(0, 1, 0);
            Forward = new Vector3(0, 0, -1);
        }
    }
}
