/*
 * Decides each frame what strengthening value the caller should write, so that the run's rate plus
 * a percent bonus show up in the game. It also decides when to give that value back by writing
 * zero. The caller sets the rate with Use and the bonus with UseBonus, then calls Next with the
 * game's current numbers. _hasWritten marks whether a write has been sent since the last change
 * and feeds IsPutBack. _isHolding marks a write that Release must later clear.
 */
using System;

namespace MoreRewards.Core;

/// <summary>The value strengthening writes this frame, if any.</summary>
public readonly record struct RateWrite(
    /// <summary>The units handed to the game's own rate setter.</summary>
    int Strengthening,
    /// <summary>The units the rate amounts to before this mod adds to it.</summary>
    int BaseUnits,
    /// <summary>True when a write had already been made before this one.</summary>
    bool IsPutBack);

/// <summary>
/// How far the reward strengthening has taken the run's own rate.
///
/// It keeps no reference to the game's managers: the caller passes its own
/// levels in on each frame and applies the returned write itself.
/// </summary>
/// <remarks>Creates a keeper that starts from the rate as it stands now.</remarks>
/// <param name="rate">
/// The development rate as the screen opened, or `null` when the run has none.
/// </param>
public sealed class RateKeeper(int? rate)
{
	/// <summary>True once a write has been sent since the last reset.</summary>
	bool _hasWritten;

	/// <summary>True while a sent write may still need to be released.</summary>
	bool _isHolding;

	/// <summary>The run's development rate, or `null` when it has none.</summary>
	public int? Rate { get; private set; } = rate;

	/// <summary>The extra percent added on top of the rate.</summary>
	public int Bonus { get; private set; }

	/// <summary>Use this many percent extra from the next write.</summary>
	public void UseBonus(int percent)
	{
		// A negative bonus becomes zero. An unchanged bonus returns early so that the write
		// history is kept.
		percent = Math.Max(percent, 0);
		if (percent == Bonus) return;
		// A changed bonus resets the history, so the next write reports IsPutBack as false.
		_hasWritten = false;
		Bonus = percent;
	}

	/// <summary>Records what the run's rate is now, so the next write restores it.</summary>
	public void Use(int? rate)
	{
		_hasWritten = false; // a new screen decides its own first write
		Rate = rate;
	}

	/// <summary>
	/// What the rate ought to be this frame, or `null` when there is nothing to write.
	/// </summary>
	/// <remarks>
	/// The target is the rate's units less `baseUnits`, plus the bonus's units;
	/// nothing is written when it already equals `strengthening`.
	/// </remarks>
	public RateWrite? Next(int baseUnits, int strengthening, float scaling)
	{
		// With no rate and no bonus there is nothing to ask for, so the only possible step is to
		// release an earlier write.
		if (Rate is null && Bonus == 0) return Release(baseUnits, strengthening);
		// A missing rate adds nothing here, leaving only the bonus's units.
		var rate = Rate is int value ? InterestRate.Units(value, scaling) - baseUnits : 0;
		var target = rate + InterestRate.Units(Bonus, scaling);
		// For example, if the rate comes to 30 units, baseUnits is 10 and the bonus is 5 units,
		// the target is 25. No write is made if strengthening is already 25.
		if (target == strengthening) return null;
		// This is read before the flag is set, so the first write after a reset reports false and
		// later writes report true.
		var putBack = _hasWritten;
		_hasWritten = true;
		_isHolding = true;
		return new RateWrite(target, baseUnits, putBack);
	}

	/// <summary>
	/// With nothing left to ask for, gives back a held write once by writing zero.
	/// </summary>
	RateWrite? Release(int baseUnits, int strengthening)
	{
		// Runs at most once per held write.
		if (!_isHolding) return null;
		_isHolding = false;
		// The hold is cleared even when strengthening is already zero and nothing is written.
		return strengthening == 0 ? null : new RateWrite(0, baseUnits, false);
	}
}
