namespace Labyrinth.Render
{
	/// <summary>
	/// An effect shader pass whose constructor takes an existing <see cref="Material"/> object as its first parameter.
	/// </summary>
	public interface IDerivedMaterial
	{
		/// <summary>
		/// The Material this pass was built from, passed first to its constructor.
		/// </summary>
		Material BaseMaterial { get; }
	}
}
