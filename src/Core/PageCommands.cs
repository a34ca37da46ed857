/*
 * Parses a one-line click message from a reward panel into a PageCommand. It gives null for
 * anything without the prefix, with an unknown verb, or with malformed arguments.
 */
using System;

namespace MoreRewards.Core;

public readonly record struct PageCommand(PageVerb Verb, int Id, int Slot, string? Key = null, string? Value = null);

// slmod|morerewards|<verb>[|<id>[|<slot>]] on one line, the reward panels send clicks this way
public static class PageCommands
{
    public const string Prefix = "slmod|morerewards|";

    public static PageCommand? Read(string? message)
    {
        if (message == null || !message.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }
        // Split always yields at least one part, so parts[0] is safe to read, and no argument can
        // contain a '|'.
        var parts = message[Prefix.Length..].Split('|');
        // Verbs without arguments match whatever follows them, while the others need an exact part
        // count. For example, set needs a key with a dot after its first character and a non-empty
        // value, as in set|a.b|5.
        return parts[0] switch
        {
            "pin" => WithCard(PageVerb.Pin, parts),
            "ban" => WithCard(PageVerb.Ban, parts),
            "shop" => new PageCommand(PageVerb.Shop, 0, 0),
            "shopbuy" when parts.Length == 2 && Id(parts[1]) is int itemId => new PageCommand(PageVerb.ShopBuy, itemId, 0),
            "cashout" => new PageCommand(PageVerb.CashOut, 0, 0),
            "bans" => new PageCommand(PageVerb.Bans, 0, 0),
            "unban" when parts.Length == 2 && Id(parts[1]) is int banId => new PageCommand(PageVerb.Unban, banId, 0),
            "settings" => new PageCommand(PageVerb.Settings, 0, 0),
            "set" when parts.Length == 3 && parts[1].IndexOf('.') > 0 && parts[2].Length > 0 => new PageCommand(PageVerb.Set, 0, 0, parts[1], parts[2]),
            "focus" when parts.Length == 2 && (parts[1] == "0" || parts[1] == "1") => new PageCommand(PageVerb.Focus, parts[1] == "1" ? 1 : 0, 0),
            _ => null
        };
    }

    /// <summary>
    /// Pin and ban need exactly a positive id and a slot of zero or more, so pin|12|3 gives Pin,
    /// 12, 3.
    /// </summary>
    private static PageCommand? WithCard(PageVerb verb, string[] parts) =>
        parts.Length == 3 && Id(parts[1]) is int id && int.TryParse(parts[2], out var slot) && slot >= 0
            ? new PageCommand(verb, id, slot) : null;

    /// <summary>
    /// Text that isn't a number, zero and negative values all read as null, which makes the guarded
    /// verbs reject the command.
    /// </summary>
    private static int? Id(string text) => int.TryParse(text, out var id) && id > 0 ? id : null;
}
