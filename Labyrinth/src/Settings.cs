/*
 * Defines plain settings data: a width-and-height pair that formats itself as text, an equality
 * comparer for BlendModes values, and a class of option fields with their default values.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Labyrinth {
  public struct DisplayResolution {
    public int Width, Height;

    public override string ToString () {
      return String.Format("Resolution: {0}x{1}", Width, Height);
    }
  }

  /// <summary>
  /// Compares BlendModes values with == and hashes them through their int value, so equal values
  /// always get the same hash code.
  /// </summary>
  public class BlendModeComparer : IEqualityComparer<BlendModes> {
    public bool Equals (BlendModes x, BlendModes y) {
      return (x == y);
    }

    public int GetHashCode (BlendModes obj) {
      return ((int)obj).GetHashCode();
    }
  }

  public class GameSettings {
    public bool FrameSkip = false;
    public bool FullScreen = false;

    public bool DisplayPerformance = false;
    public bool DisableFramerateLimit = false;

    public bool EnableHints = true;

    public float HUDDistanceFromEdge = 0.025f;
    public float HUDSize = 1.0f;
    public float SoundVolume = 0.5f;
    public float MusicVolume = 0.5f;
    public bool VerticalSync = true;
    /// <summary>
    /// An index into Game.DisplayResolutions.
    /// </summary>
    public int DesiredDisplayResolution = 3;
  }
}
