using System;

namespace Tallavia.FishFarming.Core;

/// <summary>Pure heredity and breeder-reserve rules that remain independent of Valheim item/save types.</summary>
public static class FishInheritance
{
    /// <summary>Clamp every public stat to the existing five-point item contract.</summary>
    public static int ClampQuality(int quality)=>Math.Max(1,Math.Min(5,quality));

    /// <summary>
    /// Parent-biased 50/50 inheritance: equal parents pass their shared value; mixed parents
    /// independently choose one physical parent and therefore can pass either stat.
    /// </summary>
    public static int RandomParentQuality(int parentA,int parentB,Random rng)
    {
        if(rng==null)throw new ArgumentNullException(nameof(rng));
        // Clamping comes first, so parents of 7 and 9 both become 5 and count as equal.
        int a=ClampQuality(parentA),b=ClampQuality(parentB);
        // Equal parents take no random draw, which leaves the seeded sequence untouched.
        if(a==b)return a;
        // Mixed parents pass either value with even odds.
        return rng.Next(2)==0?a:b;
    }

    /// <summary>
    /// A tank/container with live fish whose count, after pending catches, is two or fewer
    /// must retain them while last-pair protection is enabled.
    /// </summary>
    public static bool MustProtectLastPair(bool protectLastPair,int liveFishCount,int pendingCatches)=>protectLastPair
        && liveFishCount>0
        && liveFishCount-Math.Max(0,pendingCatches)<=2;

    /// <summary>Conservative per-container reserve check with last-pair protection always enabled.</summary>
    public static bool ProtectBreederReserve(int liveFishCount,int pendingCatches)=>MustProtectLastPair(true,liveFishCount,pendingCatches);
}
