/*
 * Holds the tunable numbers for melee hit shapes as an immutable record with four presets, each
 * built from Default with a `with` expression. MeleeWeaponShape.FromTuning copies the slash values
 * into a shape, and its scaling and tolerance methods read the scale clamp and the tolerance
 * fraction from here. Validate must be called explicitly, because neither construction nor the
 * presets run it.
 */
using System;

namespace CombatCore.Geometry;

public sealed record MeleeTuning
{
	// Use `with` expressions on the presets to override individual values.
	public static MeleeTuning Default { get; } = new();
	/// <summary>
	/// Zeroes the tolerance fraction and the padding and target-radius terms for both slash and AI
	/// melee, leaving every other value as in Default.
	/// </summary>
	public static MeleeTuning Strict { get; } = Default with { HitToleranceFraction = 0f, SlashHitPadding = 0f, SlashTargetRadiusFactor = 0f, AiMeleeHitPadding = 0f, AiMeleeTargetRadiusFactor = 0f };
	/// <summary>
	/// Wider, squarer slash with no lateral offset, the full target radius, more tolerance and a
	/// wider wedge, since a cosine of 0.7 means a larger angle than Default's 0.866.
	/// </summary>
	public static MeleeTuning ArcadeBrawler { get; } = Default with { SlashLength = 1.8f, SlashWidth = 1.8f, SlashLateralOffset = 0f, SlashTargetRadiusFactor = 1f, HitToleranceFraction = 0.12f, WedgeHalfAngleCos = 0.7f };
	/// <summary>
	/// Longer, narrower slash with less target radius and tolerance and a tighter wedge than
	/// Default.
	/// </summary>
	public static MeleeTuning Deliberate { get; } = Default with { SlashLength = 2.8f, SlashWidth = 0.7f, SlashTargetRadiusFactor = 0.35f, HitToleranceFraction = 0.02f, WedgeHalfAngleCos = 0.94f };

	public float SlashLength { get; init; } = 2.25f;
	public float SlashWidth { get; init; } = 0.95f;
	// Forward offset of the slash shape from the attacker's center.
	public float SlashOffset { get; init; } = 0.5f;
	public float SlashLateralOffset { get; init; } = -0.25f;
	public float SlashTargetRadiusFactor { get; init; } = 0.55f;
	public float SlashHitPadding { get; init; } = 0.025f;
	/// <summary>
	/// Scales Length plus half Width in MeleeWeaponShape.ToleranceBonus; with the Default slash
	/// values that is (2.25 + 0.475) * 0.05 = 0.13625.
	/// </summary>
	public float HitToleranceFraction { get; init; } = 0.05f;
	/// <summary>
	/// Cosine of the wedge half-angle, so a larger value means a narrower wedge; 0.866 is about cos
	/// 30°.
	/// </summary>
	public float WedgeHalfAngleCos { get; init; } = 0.866f;
	public float TrapezoidBackWidthFraction { get; init; } = 0.6f;
	/// <summary>
	/// Clamp bounds for the scale factors passed to MeleeWeaponShape.WithScale.
	/// </summary>
	public float MinShapeScale { get; init; } = 0.4f;
	public float MaxShapeScale { get; init; } = 2f;
	public float AiMeleeOffset { get; init; } = 0.45f;
	public float AiMeleeWidth { get; init; } = 0.9f;
	public float AiMeleeLateralOffset { get; init; } = -0.18f;
	public float AiMeleeTargetRadiusFactor { get; init; } = 0.55f;
	public float AiMeleeHitPadding { get; init; } = 0.025f;
	public float AiMeleeMinLength { get; init; } = 1.1f;
	public float AiMeleeMaxLength { get; init; } = 1.85f;
	public float PlungeMovementOffsetMax { get; init; } = 0.55f;
	public float PlungeMovementOffsetRadiusFraction { get; init; } = 0.32f;
	public float PlungeMovementOffsetInputThresholdSq { get; init; } = 0.0025f;
	public float PlungePhysicalDeltaThresholdSq { get; init; } = 0.000025f;

	/// <summary>
	/// Throws ArgumentOutOfRangeException naming the offending property; checks run in order, so
	/// only the first failure is reported.
	/// </summary>
	public void Validate()
	{
		RequireFinite(SlashLength, nameof(SlashLength));
		RequireFinite(SlashWidth, nameof(SlashWidth));
		RequireFinite(SlashOffset, nameof(SlashOffset));
		RequireFinite(SlashLateralOffset, nameof(SlashLateralOffset));
		RequireNonNegative(SlashLength, nameof(SlashLength));
		RequireNonNegative(SlashWidth, nameof(SlashWidth));
		RequireNonNegative(SlashTargetRadiusFactor, nameof(SlashTargetRadiusFactor));
		RequireNonNegative(SlashHitPadding, nameof(SlashHitPadding));
		RequireNonNegative(HitToleranceFraction, nameof(HitToleranceFraction));
		if (!float.IsFinite(WedgeHalfAngleCos) || WedgeHalfAngleCos < -1f || WedgeHalfAngleCos > 1f)
		{
			throw new ArgumentOutOfRangeException(nameof(WedgeHalfAngleCos), WedgeHalfAngleCos, "Must be a cosine in [-1, 1].");
		}

		if (!float.IsFinite(TrapezoidBackWidthFraction) || TrapezoidBackWidthFraction < 0f)
		{
			throw new ArgumentOutOfRangeException(nameof(TrapezoidBackWidthFraction), TrapezoidBackWidthFraction, "Must be a non-negative fraction of the front width.");
		}

		if (MinShapeScale <= 0f || MaxShapeScale < MinShapeScale)
		{
			throw new ArgumentOutOfRangeException(nameof(MaxShapeScale), MaxShapeScale, "Scale clamp must satisfy 0 < MinShapeScale <= MaxShapeScale.");
		}

		if (AiMeleeMaxLength < AiMeleeMinLength)
		{
			throw new ArgumentOutOfRangeException(nameof(AiMeleeMaxLength), AiMeleeMaxLength, "AiMeleeMaxLength must be >= AiMeleeMinLength.");
		}

		RequireNonNegative(AiMeleeMinLength, nameof(AiMeleeMinLength));
		RequireNonNegative(AiMeleeWidth, nameof(AiMeleeWidth));
		RequireNonNegative(PlungeMovementOffsetMax, nameof(PlungeMovementOffsetMax));
		RequireNonNegative(PlungeMovementOffsetRadiusFraction, nameof(PlungeMovementOffsetRadiusFraction));
	}

	private static void RequireFinite(float value, string name)
	{
		if (!float.IsFinite(value))
		{
			throw new ArgumentOutOfRangeException(name, value, "Must be a finite number.");
		}
	}

	/// <summary>
	/// Also rejects NaN and infinities, so a value passed here needs no separate finite check.
	/// </summary>
	private static void RequireNonNegative(float value, string name)
	{
		if (!float.IsFinite(value) || value < 0f)
		{
			throw new ArgumentOutOfRangeException(name, value, "Must be finite and non-negative.");
		}
	}
}
