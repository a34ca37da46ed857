/*
 * Stand-in for the game's daily interest: the points held times the role's coin rate, rounded
 * down, at least 1 while any are held, and no more than the cap.
 */
using System.Runtime.CompilerServices;

namespace GameCore.HotUpdate.Battle.Logic
{
    public sealed partial class SurvivalResultsManager
    {
        /// <summary>The interest the last settlement paid.</summary>
        public int LastInterest { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SettleDailySurvivalPoints()
        {
            var rate = AgentTools.GetAgentComponent<AttributeComponent>(Role).Value(AttrName.Attr_Rate_Coin);
            LastInterest = _points <= 0 ? 0 : Math.Min(Math.Max((int)Math.Floor(_points * rate), 1), Cap());
            if (LastInterest > 0) AddSurvivalPoint(LastInterest);
        }

        private static int Cap() => 10;
    }
}
