/*
 * Shared region names as constants, so registrations and lookups match; each value equals its
 * constant's name.
 */
namespace ObteZo.ClientInfrastructure.Enums
{
    public static class RegionNames
    {
        public const string MainRegion = "MainRegion";
        public const string RibbonRegion = "RibbonRegion";
        public const string NavigatorRegion = "NavigatorRegion";
        public const string WorkspaceRegion = "WorkspaceRegion";
    }
}
