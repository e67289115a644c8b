// Stand-in for Squared.Util's time sources (Time, ITimeProvider, ScalableTimeProvider, MockTimeProvider).
using System;
using System.Diagnostics;

namespace Squared.Util {
    public interface ITimeProvider {
        long Ticks { get; }
        double Seconds { get; }
    }

    // Real time since the program started (small, so callers can keep seconds in a float).
    public class DotNetTimeProvider : ITimeProvider {
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        public long Ticks {
            get { return Clock.Elapsed.Ticks; }
        }

        public double Seconds {
            get { return (double)Ticks / Time.SecondInTicks; }
        }
    }

    public static class Time {
        public const long SecondInTicks = TimeSpan.TicksPerSecond;
        public static readonly ITimeProvider DefaultTimeProvider = new DotNetTimeProvider();

        public static long Ticks {
            get { return DefaultTimeProvider.Ticks; }
        }

        public static double Seconds {
            get { return DefaultTimeProvider.Seconds; }
        }
    }

    // Runs at TimeScale times the speed of its source; changing the scale does not make the time jump.
    public class ScalableTimeProvider : ITimeProvider {
        public readonly ITimeProvider Source;
        long _BaseSource, _BaseTicks;
        float _TimeScale = 1;

        public ScalableTimeProvider (ITimeProvider source) {
            Source = source;
            _BaseSource = _BaseTicks = source.Ticks;
        }

        public float TimeScale {
            get { return _TimeScale; }
            set {
                var now = Source.Ticks;
                _BaseTicks = Scaled(now);
                _BaseSource = now;
                _TimeScale = value;
            }
        }

        long Scaled (long sourceTicks) {
            return _BaseTicks + (long)((sourceTicks - _BaseSource) * (double)_TimeScale);
        }

        public long Ticks {
            get { return Scaled(Source.Ticks); }
        }

        public double Seconds {
            get { return (double)Ticks / Time.SecondInTicks; }
        }
    }

    // A clock that moves only when told to.
    public class MockTimeProvider : ITimeProvider {
        public long CurrentTime;

        public void Advance (long ticks) {
            CurrentTime += ticks;
        }

        public long Ticks {
            get { return CurrentTime; }
        }

        public double Seconds {
            get { return (double)CurrentTime / Time.SecondInTicks; }
        }
    }
}
