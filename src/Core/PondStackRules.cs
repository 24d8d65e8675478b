namespace Tallavia.FishFarming.Core;

/// <summary>Pure stack-conservation rules for destructive pond placement and feed metering.</summary>
public static class PondStackRules
{
    /// <summary>True when the stack is positive and no larger than a positive maximum.</summary>
    public static bool ValidStack(int stack,int max)=>stack>=1&&stack<=max&&max>=1;

    /// <summary>Checked feed metering: count × units per item, throwing on overflow.</summary>
    public static int FeedUnits(int count,int unitsPerItem)
    {
        // Zero or negative inputs give 0 units rather than a negative charge.
        if(count<1||unitsPerItem<1)return 0;
        // This throws OverflowException instead of wrapping; 50000 × 50000 already exceeds
        // int.MaxValue.
        return checked(count*unitsPerItem);
    }

    /// <summary>Each fish is backed by exactly one source item, so a stack yields its size minus one additional fish.</summary>
    public static int AdditionalFish(int originalStack)=>originalStack<1?0:originalStack-1;

    /// <summary>The first physical fish may consume its source unit; each remaining source unit can spawn one twin.</summary>
    public static bool MaySpawnAnother(int originalStack,int attempted)=>ValidStack(originalStack,100)&&attempted>=0&&attempted<AdditionalFish(originalStack);
}
