/*
 * Bundles a link's label, target Uri and icon path as one immutable value.
 */
using System;

namespace Talrelix.Desktop.ViewModels;

public sealed record AboutLinkItem(string Label, Uri Uri, string IconPath);
