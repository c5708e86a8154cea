/*
 * Enumerates the kinds of rewrite action: AI, secure password or GUID.
 */
namespace Talrelix.Core.Models;

public enum RewriteActionType
{
    Ai,
    SecurePassword,
    Guid,
}
