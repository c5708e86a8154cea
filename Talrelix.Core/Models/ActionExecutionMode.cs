/*
 * Enumerates how an action's result is applied: transformed, inserted, copied or shown.
 */
namespace Talrelix.Core.Models;

public enum ActionExecutionMode
{
    TransformSelection,
    GenerateAndInsert,
    GenerateAndCopy,
    ShowResponse,
}
