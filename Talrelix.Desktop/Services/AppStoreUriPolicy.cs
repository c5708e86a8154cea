/*
 * Decides whether an update link may be opened as a store link for a given platform. IsAllowed
 * first applies shape checks common to every platform, then dispatches to a macOS or Windows
 * matcher that accepts only specific schemes, hosts and path forms. The Windows store-protocol
 * form also requires a query holding exactly one ProductId whose decoded value matches a short
 * character whitelist. Platforms other than macOS and Windows are always rejected.
 */
using System;
using System.Text.RegularExpressions;
using Talrelix.Core.Models;

namespace Talrelix.Desktop.Services;

internal static partial class AppStoreUriPolicy
{
    public static bool IsAllowed(AppUpdatePlatform platform, Uri uri)
    {
        // IsAbsoluteUri is tested first because UserInfo and the other members used next throw on
        // a relative Uri; the short-circuit keeps them from being read in that case.
        return uri.IsAbsoluteUri
&& string.IsNullOrEmpty(uri.UserInfo)
&& string.IsNullOrEmpty(uri.Fragment)
&& uri.IsDefaultPort
            && platform switch
            {
                AppUpdatePlatform.MacOs => IsMacAppStoreUri(uri),
                AppUpdatePlatform.Windows => IsMicrosoftStoreUri(uri),
                _ => false
            };
    }

    private static bool IsMacAppStoreUri(Uri uri)
    {
        if (string.Equals(uri.Scheme, "macappstore", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(
                       uri.IdnHost, "itunes.apple.com", StringComparison.OrdinalIgnoreCase)
                   && uri.AbsolutePath.StartsWith("/app/", StringComparison.Ordinal)
                   && uri.AbsolutePath.Length > "/app/".Length;
        }

        // Any path segment equal to "app" counts, so a path with a leading region segment before
        // "app" still matches.
        return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
               && string.Equals(uri.IdnHost, "apps.apple.com", StringComparison.OrdinalIgnoreCase)
               && HasPathSegment(uri, "app");
    }

    private static bool IsMicrosoftStoreUri(Uri uri)
    {
        if (string.Equals(uri.Scheme, "ms-windows-store", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(uri.IdnHost, "pdp", StringComparison.OrdinalIgnoreCase)
                   && uri.AbsolutePath == "/"
                   && HasSingleProductIdQuery(uri.Query);
        }

        // Past this point only https links on the two Microsoft web hosts can pass.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.Equals(uri.IdnHost, "apps.microsoft.com", StringComparison.OrdinalIgnoreCase))
        {
            return uri.AbsolutePath.StartsWith("/detail/", StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(uri.IdnHost, "www.microsoft.com", StringComparison.OrdinalIgnoreCase)
               && uri.AbsolutePath.StartsWith("/store/apps/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasPathSegment(Uri uri, string expectedSegment)
    {
        // Empty entries are dropped, so "/us/app/name" gives ["us", "app", "name"] and doubled
        // slashes add no segments.
        var segments = uri.AbsolutePath.Split(
            '/', StringSplitOptions.RemoveEmptyEntries);
        return Array.Exists(
            segments,
            segment => string.Equals(
                segment, expectedSegment, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasSingleProductIdQuery(string query)
    {
        // "?ProductId=9ABC" becomes the single assignment "ProductId=9ABC"; "?a=1&ProductId=x"
        // gives two assignments and is rejected.
        var assignments = (query.StartsWith('?') ? query[1..] : query)
            .Split('&', StringSplitOptions.RemoveEmptyEntries);
        if (assignments.Length != 1)
        {
            return false;
        }

        var separatorIndex = assignments[0].IndexOf('=');
        // Rejects an assignment with no name, a name other than ProductId (compared ignoring
        // case), or an empty value such as "ProductId=", where the '=' is the last character.
        if (separatorIndex <= 0
            || !string.Equals(
                assignments[0][..separatorIndex],
                "ProductId",
                StringComparison.OrdinalIgnoreCase)
            || separatorIndex == assignments[0].Length - 1)
        {
            return false;
        }

        // Decoding happens before the pattern test, so a percent-encoded character outside the
        // allowed set is still rejected.
        var productId = Uri.UnescapeDataString(assignments[0][(separatorIndex + 1)..]);
        return ProductIdPattern().IsMatch(productId);
    }

    [GeneratedRegex(
        "^[A-Za-z0-9._-]{1,128}$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ProductIdPattern();
}
