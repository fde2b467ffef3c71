/*
 * Remaining never goes negative: Used 12 against Limit 10 gives 0. DevicePlan displays as its
 * Name.
 */
namespace SybeRa.Core;

/// <summary>利用できる上限と、使った回数。残りにはこの差を使う</summary>
public sealed record UsageCount(int Used, int Limit)
{
    /// <summary>このアカウントで残っている回数</summary>
    public int Remaining => Math.Max(0, Limit - Used);
}

/// <summary>計画の表示まわりに渡すデータ(ADR-0022)</summary>
public sealed record DevicePlan(string Id, string Name)
{
    public override string ToString() => Name;
}
