/*
 * A name-keyed dictionary of tiles with no graph or XML hooks; Level fills it through
 * ObjectNameChanged during Initialize.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Squared.Game.Graph;
using Squared.Game.Serialization;

namespace Labyrinth {
    public class LevelNamedTileList : Dictionary<String, LevelTile> {
        public LevelNamedTileList ()
            : base () {
        }
    }
}
