using Microsoft.Xna.Framework;

namespace Labyrinth.Framework
{
	/// <summary>
	/// Represents a 2D sound emitter, with position, velocity, and facing.
	/// </summary>
	public interface IAudioEmitter
	{
		/// <summary>
		/// Gets the last recorded center position of the emission in 
		/// world space.
		/// </summary>
		Vector2 Position { get; }

		/// <summary>
		/// Gets the current velocity of the emission in world space.
		/// </summary>
		Vector2 Velocity { get; }

		/// <summary>
		/// -1 is left; +1 is right.
		/// </summary>
		/// <remarks>
		/// Used with <see cref="Velocity"/> to create Doppler effects for emitter motion.
		/// </remarks>
		int Facing { get; }
	}
}
