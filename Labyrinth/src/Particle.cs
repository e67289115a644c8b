/*
 * Mutable value records for one particle's motion and appearance, and a group's attractor location
 * and optional strength; copied on assignment.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Labyrinth
{
	public struct Particle
	{
		public Vector2 Position;
		public Vector2 Velocity;
		public float Opacity;
		public float Scale;
		public float Rotation;
		public Color Color;
		public int Group;
	}

	public struct ParticleGroup
	{
		public Vector2 AttractorLocation;
		public float? AttractorStrength;
	}
}
