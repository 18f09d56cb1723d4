/*
 * Immutable records hold a session's seat requests and tunable options, plus a snapshot of arena
 * phase, timers, counts, telegraphs, seat results, hotbar and skill visuals.
 */
using System.Numerics;
using TheChallenger.Contracts;

namespace TheChallenger.Match;

/// <summary>
/// PilotDifficulty falls back to "normal" when the caller omits it.
/// </summary>
public sealed record ArenaSeatRequest(
	int Id,
	string DisplayName,
	string ClassId,
	bool IsPilot,
	string PilotDifficulty = "normal");

public sealed record ArenaSessionOptions
{
	public ulong Seed { get; init; } = 1;
	public bool SocialEnabled { get; init; } = true;
	/// <summary>
	/// Follows the social binding's default cadence constant unless set explicitly.
	/// </summary>
	public int SocialCadenceTicks { get; init; } = Social.ArenaSocialBinding.DefaultCadenceTicks;
	public int SocialCommandLeadTicks { get; init; } = 2;
	public int SocialMoraleTtlTicks { get; init; } = 25;
}

public sealed record ArenaNetworkState(
	ArenaGeometry Arena,
	ArenaPhase Phase,
	ArenaOutcome Outcome,
	int WaveIndex,
	int PhaseRemainingTicks,
	int WaveTimerTicks,
	int RunElapsedTicks,
	int CreaturesAlive,
	int PendingSpawns,
	ArenaTelegraph[] Telegraphs,
	SeatResult[] Results,
	HotbarSlot[] Hotbar,
	ArenaSkillVisual[] SkillVisuals);
