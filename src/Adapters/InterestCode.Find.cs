/*
 * Finds the cap in the game's native interest code: the module of GameAssembly.dll, the method's
 * start and length from the module's exception table, and the single cap pattern in its body.
 */
using MoreRewards.Core;

namespace MoreRewards.Adapters;

internal static partial class InterestCode
{
    /// <summary>
    /// Sets _code to the cap pattern's address and _offset to its offset in the method. Returns
    /// null, or the reason the code was not found.
    /// </summary>
    private static string? Find()
    {
        var module = GetModuleHandleW(GameModule);
        if (module == nint.Zero) return $"{GameModule} is not loaded";
        var method = MethodStart();
        if (method == nint.Zero) return "the game's interest method was not found";
        if (MethodLength(module, method) is not int length) return "the length of the game's interest method was not found";
        if (InterestCap.FindIn(Read(method, length)) is not int offset)
            return "the game's interest code holds no single cap";
        _offset = offset;
        _code = method + offset;
        return null;
    }
}
