namespace Labyrinth {
    /// <summary>
    /// Marks a value proxy whose value never changes.
    /// </summary>
    public interface IConstant {
    }
}
