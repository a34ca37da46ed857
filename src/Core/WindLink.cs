/*
 * Links the Wind Power boost through reflection. It looks up a public static Add(string,
 * Func<float>) on a named type in the given assemblies and registers a multiplier delegate there.
 * Share adds up the amounts from owned wind-power grants, and Multiplier turns that total into a
 * factor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MoreRewards.Core;

// The Wind Power boost is read at the tick it applies. Its method can arrive late, so try
// again.
public static class WindLink
{
    public const string Guid = "com.dev.survivallog.windpower";
    public const string TypeName = "WindPower.WindBoosts";

    /// <summary>
    /// Returns false when the method is not found yet, so the caller can try again. The delegate is
    /// passed rather than a value, so the current multiplier is read on each call.
    /// </summary>
    public static bool Add(IEnumerable<Assembly> assemblies, string source, Func<float> multiplier)
    {
        var add = Find(assemblies);
        if (add is null) return false;
        add.Invoke(null, [source, multiplier]);
        return true;
    }

    public static double Share(IEnumerable<MrGrant> grants, Func<int, bool> isOwned) =>
        grants.Where(grant => grant.Effect == RewardPlan.WindPower && isOwned(grant.RewardId))
            .Sum(grant => ShareOf(grant.Fields));

    /// <summary>
    /// NaN or negative shares give 1; a share of 0.25 gives 1.25.
    /// </summary>
    public static float Multiplier(double share) => double.IsNaN(share) ? 1f : 1f + (float)Math.Max(0, share);

    /// <summary>
    /// The last FloatValue0 entry wins; a missing entry or a non-number entry counts as 0.
    /// </summary>
    private static double ShareOf(IReadOnlyList<FieldSet> fields) =>
        fields.LastOrDefault(field => field.Field == RewardPlan.WindShare)?.Value is FieldValue.Number amount
            ? amount.Value
            : 0d;

    private static MethodInfo? Find(IEnumerable<Assembly> assemblies)
    {
        foreach (var assembly in assemblies)
        {
            Type? type;
            // GetType can throw for some assemblies; those are skipped instead of ending the
            // search.
            try { type = assembly.GetType(TypeName); }
            catch (Exception) { continue; }
            if (type?.GetMethod("Add", BindingFlags.Public | BindingFlags.Static, null, [typeof(string), typeof(Func<float>)], null) is { } add)
                return add;
        }
        return null;
    }
}
