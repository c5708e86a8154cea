/*
 * Immutable integer X/Y pair whose equality compares both coordinates by value.
 */
namespace Talrelix.Core.Models;

public readonly record struct DesktopPoint(int X, int Y);
