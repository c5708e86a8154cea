/*
 * Decides whether the running build uses direct distribution by reading a named assembly metadata
 * entry from the entry assembly and comparing its value with a fixed channel name.
 */
namespace Talrelix.Core.Models;

using System.Reflection;

public static class AppDistributionInfo
{
    private const string DistributionChannelMetadataKey = "TalrelixDistributionChannel";
    private const string DirectDistributionChannel = "Direct";

    /// <summary>
    /// Recomputed on each read; a null entry assembly or missing key yields null, which never
    /// equals the channel name, so the result is false.
    /// </summary>
    public static bool IsDirect => IsDirectDistribution(
        Assembly.GetEntryAssembly()?
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == DistributionChannelMetadataKey)?.Value);

    /// <summary>
    /// The comparison ignores case, so "direct" also matches.
    /// </summary>
    internal static bool IsDirectDistribution(string? distributionChannel) =>
        string.Equals(distributionChannel, DirectDistributionChannel, StringComparison.OrdinalIgnoreCase);
}
