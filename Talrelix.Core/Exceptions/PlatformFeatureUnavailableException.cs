/*
 * A NotSupportedException for a feature this build lacks; FeatureName keeps the raw name apart
 * from the formatted message.
 */
namespace Talrelix.Core.Exceptions;

public sealed class PlatformFeatureUnavailableException : NotSupportedException
{
    public PlatformFeatureUnavailableException(string featureName)
        : base($"{featureName} is not available in this version of Talrelix.")
    {
        FeatureName = featureName;
    }

    public string FeatureName { get; }
}
