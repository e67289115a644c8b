namespace Labyrinth.Render
{
	/// <summary>
	/// Allows for reference-counted collection of reusable objects.
	/// </summary>
	public interface IPoolAllocator
	{
		/// <summary>
		/// Return all unreferenced objects to the pool.
		/// </summary>
		void Collect();
	}
}
