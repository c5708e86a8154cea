/*
 * Declares a factory that produces a default RewriteSettings instance.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface ISettingsDefaults
{
    RewriteSettings Create();
}
