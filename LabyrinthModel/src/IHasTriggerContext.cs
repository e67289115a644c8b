/*
 * Exposes the trigger context string of an object that carries one.
 */
using Microsoft.Xna.Framework;
using Squared.Task;
using Squared.Util.Event;

namespace LabyrinthModel {
	public interface IHasTriggerContext {
		string TriggerContext { get; }
	}
}
