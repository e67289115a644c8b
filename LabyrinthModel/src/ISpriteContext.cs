/*
 * Defines what sprite animation code needs from its surroundings: a target supplying the sprite,
 * event bus, trigger context and marker-to-world conversion, plus lookups for expressions,
 * wrappers, groups and animations, and switches for branches and triggers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Squared.Game.Animation;
using Squared.Task;
using Squared.Util.Event;

namespace LabyrinthModel {
	public interface ISpriteContextTarget {
		Sprite Sprite { get; }
		EventBus EventBus { get; }
		string TriggerContext { get; }

		Vector2 ToWorldSpace (Vector2 markerPosition);
	}

	public interface ISpriteContext {
		Func<bool> CompileExpression (string expression);
		Func<IEnumerator<AnimCmd>, IEnumerator<AnimCmd>> GetWrapper (string name);
		SpriteGroup GetGroup (string groupName);
		SpriteAnimation GetAnimation (string animationName);

		ISpriteContextTarget Target { get; }
		bool EnableBranches { get; }
		bool EnableTriggers { get; }
	}
}
