namespace Labyrinth.Render
{
	/// <summary>
	/// Performs reference-counted collection for arrays allocated at runtime.
	/// </summary>
	public interface IArrayPoolAllocator
	{
		/// <summary>
		/// Called repeatedly to advance collection; this interface exposes no other member.
		/// </summary>
		void Step();
	}
}
