namespace Labyrinth
{
	/// <summary>
	/// Chooses how the camera moves between successive points of its path.
	/// </summary>
	public enum PathType
	{
		/// <summary>
		/// The next point can re-position the camera (simulates a jump-cut).
		/// </summary>
		Line,

		/// <summary>
		/// All points are functions of time (length in seconds).  Uses bezier cubic cadence.
		/// </summary>
		Bezier,
	}
}
