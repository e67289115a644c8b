/*
 * Delegate for a prefix operator that yields a T from its right-hand operand proxy.
 */
namespace Labyrinth
{
	public delegate T PrefixOperator<T>(IValueProxy rhs);
}
