/*
 * Immutable update description: latest version string, importance flag and store link.
 */
using System;

namespace Talrelix.Core.Models;

public sealed record AppUpdateManifest(string LatestVersion, bool IsImportant, Uri StoreUrl);
