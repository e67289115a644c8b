using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util;
using Squared.Task;

namespace Labyrinth {
  public class ScreenFader {
    public Color StartColor;
    public Color EndColor;
    public long StartTime, EndTime;

    public ScreenFader (Color startColor, Color endColor, float duration) {
      StartColor = startColor;
      EndColor = endColor;
      StartTime = Time.Ticks;
      EndTime = StartTime + TimeSpan.FromSeconds(duration).Ticks;
    }

    public Color GetColor () {
      var now = Time.Ticks;
      var elapsed = (now - StartTime);
      // Scales the elapsed ticks by 255 in long arithmetic before dividing, so the fraction keeps
      // 1/255 steps. For example, 5,000,000 of 10,000,000 ticks gives 127/255, about 0.498. A
      // fade of no length is already over.
      var perc = (EndTime > StartTime) ? ((elapsed * 255) / (EndTime - StartTime) / 255.0f) : 1.0f;
      // The clamp holds the colour at StartColor before the start and at EndColor once the fade
      // has run out.
      return Color.Lerp(StartColor, EndColor, MathHelper.Clamp(perc, 0.0f, 1.0f));
    }

    public IFuture WaitForEnd (TaskScheduler scheduler) {
      var now = Time.Ticks;
      // When the fade has already ended, this returns a future that is already complete rather
      // than starting a sleep task.
      if (now > EndTime)
        return new SignalFuture(true);
      else
        return scheduler.Start(new SleepUntil(EndTime));
    }
  }
}
