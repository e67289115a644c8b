/*
 * Camera controllers that each return a top-left position centering a point on a screen of the
 * given size, plus a weight. The timed look-at eases its weight from 0 to 1 and back, the lock
 * uses a weight set by the caller, and the player controller follows the player's camera focus at
 * a constant weight of 1.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Squared.Util;

namespace Labyrinth {
    public class LookAtCameraController : ICameraController {
        private Vector2 Position;
        private Curve<float> WeightCurve = new Curve<float>();

        public LookAtCameraController (Vector2 position, float howLong) {
            float start = (float)Time.Seconds;
            float end = start + howLong;
            // The ramp is capped at half the duration so ramp-up and ramp-down never overlap; for
            // howLong 1 the ramp is 0.5 and the hold has zero length.
            float ramp = Math.Min(0.75f, howLong / 2f);

            WeightCurve[start] = 0;
            WeightCurve[start + ramp] = 1;
            WeightCurve[end - ramp] = 1;
            WeightCurve[end] = 0;

            Position = position;
        }

        public LookAtCameraController (Vector2 position, float rampUp, float hold, float rampDown) {
            float now = (float)Time.Seconds;

            WeightCurve[now] = 0;
            WeightCurve[now + rampUp] = 1;
            WeightCurve[now + rampUp + hold] = 1;
            WeightCurve[now + rampUp + hold + rampDown] = 0;

            Position = position;
        }

        public Vector2 GetCameraPosition (float screenWidth, float screenHeight) {
            var result = Position - new Vector2(screenWidth / 2.0f, screenHeight / 2.0f);
            return result;
        }

        public float GetWeight () {
            float now = (float)Time.Seconds;

            // Once the curve's last key has passed, the weight is -1 instead of 0, marking the
            // look-at as finished.
            if (now > WeightCurve.End)
                return -1;
            return WeightCurve[now];
        }
    }

    public class LockCameraController : ICameraController {
        public Vector2 Position;
        public float Weight;

        public Vector2 GetCameraPosition (float screenWidth, float screenHeight) {
            var result = Position - new Vector2(screenWidth / 2.0f, screenHeight / 2.0f);
            return result;
        }

        public float GetWeight () {
            return Weight;
        }
    }

    public class PlayerCameraController : ICameraController {
        public Game Game;

        public Vector2 GetCameraPosition (float screenWidth, float screenHeight) {
            // With no Aram, the camera position is the origin.
            if (Game.Aram == null)
                return new Vector2(0, 0);

            var focus = Game.Aram.CameraFocus;
            var result = focus - new Vector2(screenWidth / 2.0f, screenHeight / 2.0f);
            return result;
        }

        public float GetWeight () {
            return 1.0f;
        }
    }
}
