/*
 * Declares ZCall, an internal class in garbedor with no members.
 */
namespace garbedor
{
	class ZCall
	{
	}
}
