/*
 * Keys naming text entries, such as search status, lobby countdowns and rule names.
 */
namespace Lanmevel
{
	internal enum LanmevelTextKey
	{
		/// <summary>
		/// Members take implicit values from zero in order, so inserting or reordering one shifts
		/// every later key's number.
		/// </summary>
		Lanmevel,
		FindNewMatch,
		Searching,
		MeasuringLatency,
		Joining,
		JoiningAttempt,
		PlayersCount,
		NoLobbiesFound,
		NoLobbiesMatchedFilters,
		CouldNotJoin,
		SearchError,
		BrowseLobbies,
		HostGame,
		FindNow,
		StayInLobby,
		MatchEndedCountdown,
		LobbyClosedCountdown,
		TimedOutCountdown,
		RulesClassic,
		RulesProGolf,
		RulesCustom,
		HoleProgress,
		DrivingRange,
	}
}
