/*
 * Groups player state with string-keyed game values of any type into one record.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
using Squared.Game.Serialization;

namespace Labyrinth {
  public class SavedGame {
    public PlayerState PlayerState;
    public StringValueDictionary<object> GameState = new StringValueDictionary<object>();
  }
}
