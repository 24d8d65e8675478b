using System;

namespace Tallavia.FishFarming.Core;

/// <summary>Pure boundary rules for natural fish movement around a supplied water plane.</summary>
public static class PondContainment
{
    /// <summary>True when a fish centre has crossed the configured water plane tolerance.</summary>
    public static bool IsAboveWater(float fishY,float waterY,float tolerance)=>!float.IsNaN(fishY)&&!float.IsInfinity(fishY)&&!float.IsNaN(waterY)&&!float.IsInfinity(waterY)&&fishY>waterY+Math.Max(0f,tolerance);

    /// <summary>
    /// Conservatively pulls a fish to an explicit at-least-quarter-metre immersion below water,
    /// never raising a fish that has wandered below its configured anchor.
    /// </summary>
    public static float SafeReturnHeight(float anchorY,float waterY,float depth)
    {
        if(float.IsNaN(waterY)||float.IsInfinity(waterY))return anchorY;
        // Immersion is at least 0.25, so water at 10 with a depth of 0.1 gives 9.75.
        float below=waterY-Math.Max(0.25f,depth);
        // Min keeps an anchor that is already deeper. A non-finite anchor falls back to the
        // computed height.
        return float.IsNaN(anchorY)||float.IsInfinity(anchorY)?below:Math.Min(anchorY,below);
    }
}
