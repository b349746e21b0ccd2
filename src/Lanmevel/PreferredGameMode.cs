/*
 * Preferred game mode choices; Any, value 2, accepts either mode.
 */
namespace Lanmevel
{
	public enum PreferredGameMode
	{
		FreeForAll,
		Teams,
		Any
	}
}
