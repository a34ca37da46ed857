/*
 * Each tick, at most once a second, hands the perks' rate bonus to the keeper, reads the leading
 * role's coin rate attribute and asks the keeper for a write from the base value, the current
 * strengthening value and the game's scaling. When a write comes back, it is converted to the
 * game's value, stored on the attribute and reported. Of the put-back reports, only the first is
 * logged.
 */
using System;
using ExiledToolkit.Game;
using GameCore.HotUpdate.Battle.Logic;
using GameAttrNames = GameCore.HotUpdate.AttrName;
using GameKey = GameCore.HotUpdate.GameKey;
using MoreRewards.Core;

namespace MoreRewards.Adapters
{
    // Keeps the character's coin interest rate at what the rate keeper asks for, with the
    // perks' bonus, checked once a second, and logs each change.
    internal sealed class RateField
    {
        private const float CheckSeconds = 1f;
        private readonly RateKeeper _keeper;
        private readonly Action<string> _log;
        /// <summary>
        /// The first check waits until half a second has passed, and later checks run a second
        /// apart.
        /// </summary>
        private float _nextCheckAt = 0.5f;
        private bool _hasLoggedPutBack;

        public RateField(RateKeeper keeper, Action<string> log)
        {
            _keeper = keeper;
            _log = log;
        }

        public void Tick(float now)
        {
            if (now < _nextCheckAt) return;
            // The next check is counted from this tick: a tick at 3.7 sets it to 4.7.
            _nextCheckAt = now + CheckSeconds;
            // The bonus is set before any attribute lookup, so the keeper follows the bonus even
            // while no battle world is up.
            _keeper.UseBonus(LiveScreen.Perks.RatePercent);
            var attribute = CharacterAttributes();
            var attributes = attribute?.AttrDict;
            if (attribute == null || attributes == null || !attributes.TryGetValue(GameAttrNames.Attr_Rate_Coin, out var rate) || rate == null)
                return;
            float scaling = GameKey.Attr_ScalingRatio;
            // Report divides by scaling, so a zero or negative scaling skips the write.
            if (scaling <= 0f) return;

            var previous = rate.StrengtheningValue;
            // A null from the keeper means there is nothing to write and nothing to log.
            if (_keeper.Next(rate.BaseValue, previous, scaling) is not { } write) return;
            attribute.SetStrengtheningValue_Float(GameAttrNames.Attr_Rate_Coin,
                InterestRate.GameValue(write.Strengthening, scaling));
            Report(write, scaling);
        }

        private void Report(RateWrite write, float scaling)
        {
            if (_keeper.Rate == null && _keeper.Bonus == 0)
            {
                _log(FormattableString.Invariant($"interest rate is back to the character's own, {write.BaseUnits * 100f / scaling:0.#}%"));
                return;
            }
            if (!write.IsPutBack)
            {
                _log(FormattableString.Invariant($"interest rate is now {RateText()} (the character's own is {write.BaseUnits * 100f / scaling:0.#}%)"));
                return;
            }
            if (!_hasLoggedPutBack)
                _log($"interest rate set to {RateText()} again, for a new or loaded character or after something else changed it (reported once)");
            _hasLoggedPutBack = true;
        }

        private string RateText()
        {
            string rate = _keeper.Rate is { } on ? $"{on}%" : "the character's own";
            // A Rate of 8 with a Bonus of 2 reads "8% + 2% from rewards".
            return _keeper.Bonus != 0 ? $"{rate} + {_keeper.Bonus}% from rewards" : rate;
        }

        // The leading role's attributes, while a battle world is up.
        private static AttributeComponent CharacterAttributes() =>
            GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.GetLeadingRole() is { } leader
                ? AgentTools.GetAgentComponent<AttributeComponent>(leader)
                : null;
    }
}
