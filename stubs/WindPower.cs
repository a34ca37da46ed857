/*
 * Stand-in for the Wind Power plug-in, a soft dependency: the boosts other mods register on the
 * wind turbines' output.
 */
namespace WindPower
{
    public static class WindBoosts
    {
        private static readonly Dictionary<string, Func<float>> Boosts = new();

        public static void Add(string source, Func<float> multiplier) => Boosts[source] = multiplier;

        /// <summary>The turbines' output multiplier: every registered boost multiplied together.</summary>
        public static float Multiplier() => Boosts.Values.Aggregate(1f, (total, boost) => total * boost());
    }
}
