/*
 * Each constant is a distinct single bit, so masks combine with OR; for example, World | Pig is 3.
 */
namespace RaltaFen.Game;

/// <summary>Physics/visibility layer bits.</summary>
public static class Layers
{
    public const uint World = 1 << 0;
    public const uint Pig = 1 << 1;
    public const uint LedgeGuard = 1 << 2;
    public const uint Occluder = 1 << 3;
    public const uint Vegetation = 1 << 4;
}
