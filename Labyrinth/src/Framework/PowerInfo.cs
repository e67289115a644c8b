/*
 * Plain mutable record of power and battery state; nullable fields let each reading be absent.
 */
using System;
using Microsoft.Xna.Framework;

namespace Labyrinth.Framework
{
	public struct PowerInfo
	{
		public bool IsCharging;
		public bool IsLow;
		public bool IsCritical;
		public bool HasBattery;
		public TimeSpan? FullLifetime;
		public float? PercentRemaining;
		public TimeSpan? TimeRemaining;
		public PowerLineStatus LineStatus;
	}
}
