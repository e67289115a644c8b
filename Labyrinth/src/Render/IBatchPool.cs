namespace Labyrinth.Render
{
	/// <summary>
	/// Holds batches for reuse; Release marks one batch for prompt collection.
	/// </summary>
	public interface IBatchPool
	{
		/// <summary>
		/// Expect this batch to be collected promptly.
		/// </summary>
		void Release(Batch batch);
	}
}
