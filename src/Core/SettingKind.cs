/*
 * Row kinds: bool entries, enum entries, and every other type.
 */
namespace MoreRewards.Core;

public enum SettingKind
{
    Bool,
    Int,
    Choice
}
