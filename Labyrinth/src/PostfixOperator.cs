/*
 * Delegate for a postfix operator that yields a T from its left-hand operand proxy.
 */
namespace Labyrinth
{
	public delegate T PostfixOperator<T>(IValueProxy lhs);
}
