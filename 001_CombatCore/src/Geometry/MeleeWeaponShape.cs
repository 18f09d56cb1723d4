/*
 * Describes a melee hit shape as an immutable value and derives reach figures from it. FromTuning
 * copies the slash values from a MeleeTuning, WithScale returns a resized copy, and MaxReach sums
 * the shape's forward extent with target-radius and padding terms.
 */
#nullable enable
using System;
using System.Numerics;

namespace CombatCore.Geometry;

public readonly record struct MeleeWeaponShape(
	float Length,
	float Width,
	float Offset,
	float LateralOffset,
	float TargetRadiusFactor,
	float HitPadding,
	MeleeShapeKind Kind)
{
	// Matches the default tuning. Callers with a non-Default MeleeTuning should use FromTuning.
	public static MeleeWeaponShape Baseline { get; } = new(2.25f, 0.95f, 0.5f, -0.25f, 0.55f, 0.025f, MeleeShapeKind.Capsule);

	public static MeleeWeaponShape FromTuning(MeleeTuning tuning)
	{
		ArgumentNullException.ThrowIfNull(tuning);
		return new MeleeWeaponShape(tuning.SlashLength, tuning.SlashWidth, tuning.SlashOffset, tuning.SlashLateralOffset, tuning.SlashTargetRadiusFactor, tuning.SlashHitPadding, MeleeShapeKind.Capsule);
	}

	public float MaxReach(float targetRadius)
	{
		// Negative radii count as zero. For Baseline with radius 0.5: 0.5 + 2.25 + 0.475 + 0.275 +
		// 0.025 = 3.525.
		return Offset + Length + Width * 0.5f + MathF.Max(0f, targetRadius) * TargetRadiusFactor + HitPadding;
	}

	public float MaxReach(float targetRadius, MeleeTuning tuning)
	{
		ArgumentNullException.ThrowIfNull(tuning);
		// Adds ToleranceBonus, so for Baseline with Default tuning the result is 3.525 + 0.13625 =
		// 3.66125.
		return MaxReach(targetRadius) + ToleranceBonus(tuning);
	}

	public float ToleranceBonus(MeleeTuning tuning)
	{
		ArgumentNullException.ThrowIfNull(tuning);
		return (Length + Width * 0.5f) * tuning.HitToleranceFraction;
	}

	public MeleeWeaponShape WithScale(float lengthScale, float widthScale, MeleeTuning? tuning = null)
	{
		tuning ??= MeleeTuning.Default;
		// Only Length and Width change. With Default bounds a scale of 3 clamps to 2, turning
		// Length 2.25 into 4.5.
		float boundedLengthScale = Math.Clamp(lengthScale, tuning.MinShapeScale, tuning.MaxShapeScale);
		float boundedWidthScale = Math.Clamp(widthScale, tuning.MinShapeScale, tuning.MaxShapeScale);
		return this with
		{
			Length = Length * boundedLengthScale,
			Width = Width * boundedWidthScale,
		};
	}

	public bool IsValid()
	{
		// Offset and LateralOffset may be negative; Kind must be a named enum member.
		return float.IsFinite(Length) && Length >= 0f
			&& float.IsFinite(Width) && Width >= 0f
			&& float.IsFinite(Offset)
			&& float.IsFinite(LateralOffset)
			&& float.IsFinite(TargetRadiusFactor) && TargetRadiusFactor >= 0f
			&& float.IsFinite(HitPadding) && HitPadding >= 0f
			&& Enum.IsDefined(Kind);
	}
}
