/*
 * Holds the product name and release numbers as compile-time constants.
 */
namespace Daltarel.Core;

public static class BuildInfo
{
    public const string Name = "Daltarel";
    public const int Version = 4;
    public const int FirstRelease = 4;
}
