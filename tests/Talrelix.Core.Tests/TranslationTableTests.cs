/*
 * Root is found once by walking up from this file's compile-time path to the folder holding
 * Talrelix.slnx. Used keys come from quoted literals in .cs files, from loc:Translate markup in
 * .axaml files and from the accent-colour enum, and each must exist in the table. Placeholder
 * indices are then compared across languages and against the argument count of each
 * AppLocalizer.Format call found in the sources.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Talrelix.Core.Localization;
using Talrelix.Core.Models;

namespace Talrelix.Core.Tests;

/// <summary>Scans the program's sources for the localization keys they use and checks the table against them.</summary>
public sealed partial class TranslationTableTests
{
    /// <summary>
    /// Resolved in the type initializer; if no Talrelix.slnx is found above the file, every test in
    /// the class fails there.
    /// </summary>
    private static readonly string Root = FindRoot();

    [Fact]
    public void EveryKeyTheSourcesUseHasAnEntry()
    {
        var missing = UsedKeys().Where(key => !AppLocalizer.Keys.Contains(key)).Order().ToList();

        Assert.Empty(missing);
    }

    [Fact]
    public void PlaceholdersAgreeAcrossLanguagesAndWithTheCallers()
    {
        var problems = new List<string>();
        foreach (var key in AppLocalizer.Keys)
        {
            // For one key, each language's text becomes its sorted distinct indices joined by
            // commas, so "{1} of {0}" gives "0,1". Agreement leaves a single distinct string.
            var perLanguage = AppLocalizer.SupportedLanguages
                .Select(language => string.Join(',', Placeholder().Matches(AppLocalizer.Get(key, language)).Select(match => match.Groups[1].Value).Distinct().Order()))
                .Distinct()
                .ToList();
            if (perLanguage.Count != 1)
            {
                problems.Add($"{key}: placeholders differ between languages");
            }
        }

        foreach (var (key, argumentCount) in FormatCalls())
        {
            // This is the highest index in the English text, or -1 when there are no placeholders.
            // For Format("Menu_CloudUsage", 42) the scan counts 1 argument, so a {1} in that text
            // would be reported.
            var highest = Placeholder().Matches(AppLocalizer.Get(key, "en")).Select(match => int.Parse(match.Groups[1].Value)).DefaultIfEmpty(-1).Max();
            if (highest >= argumentCount)
            {
                problems.Add($"{key}: uses {{{highest}}} but the caller passes {argumentCount} argument(s)");
            }
        }

        Assert.Empty(problems);
    }

    private static HashSet<string> UsedKeys()
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in SourceFiles("*.cs"))
        {
            keys.UnionWith(KeyLiteral().Matches(File.ReadAllText(file)).Select(match => match.Groups[1].Value));
        }

        foreach (var file in SourceFiles("*.axaml"))
        {
            keys.UnionWith(XamlKey().Matches(File.ReadAllText(file)).Select(match => match.Groups[1].Value));
        }

        // Each AccentColorPreference member name also counts as used, as AccentColor_ followed by
        // that name.
        keys.UnionWith(Enum.GetNames<AccentColorPreference>().Select(name => $"AccentColor_{name}"));
        return keys;
    }

    private static IEnumerable<(string Key, int ArgumentCount)> FormatCalls()
    {
        foreach (var file in SourceFiles("*.cs"))
        {
            var text = File.ReadAllText(file);
            foreach (Match match in FormatCall().Matches(text))
            {
                // The scan starts just after the key's closing quote at depth 1, inside Format's
                // parenthesis. Commas at that depth separate the arguments after the key, brackets
                // nest, and a quote jumps to the next quote so commas inside strings are skipped.
                int depth = 1, commas = 0, index = match.Index + match.Length;
                for (; depth > 0 && index < text.Length; index++)
                {
                    switch (text[index])
                    {
                        case '(' or '[' or '{': depth++; break;
                        case ')' or ']' or '}': depth--; break;
                        case ',' when depth == 1: commas++; break;
                        case '"': index = text.IndexOf('"', index + 1); break;
                    }
                }

                yield return (match.Groups[1].Value, commas);
            }
        }
    }

    /// <summary>
    /// Searches every top-level folder that holds a .csproj, plus stubs, recursively, leaving out
    /// any path through a bin or obj folder.
    /// </summary>
    private static IEnumerable<string> SourceFiles(string pattern) =>
        Directory.EnumerateDirectories(Root)
            .Where(part => Directory.EnumerateFiles(part, "*.csproj").Any())
            .Append(Path.Combine(Root, "stubs"))
            .SelectMany(source => Directory.EnumerateFiles(source, pattern, SearchOption.AllDirectories))
            .Where(file => !file.Split(Path.DirectorySeparatorChar).Any(folder => folder is "bin" or "obj"));

    private static string FindRoot([CallerFilePath] string sourceFile = "")
    {
        var directory = new DirectoryInfo(Path.GetDirectoryName(sourceFile)!);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "Talrelix.slnx")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("The repository root was not found.");
    }

    /// <summary>
    /// Matches a quoted word that starts with an uppercase then a lowercase letter and contains an
    /// underscore, such as "Cloud_QuotaExhausted".
    /// </summary>
    [GeneratedRegex("\"([A-Z][a-z][A-Za-z0-9]*_[A-Za-z0-9_]+)\"")]
    private static partial Regex KeyLiteral();

    [GeneratedRegex(@"loc:Translate\s+(?:Key=)?([A-Za-z0-9_]+)")]
    private static partial Regex XamlKey();

    [GeneratedRegex("AppLocalizer\\.Format\\(\\s*\"([A-Za-z0-9_]+)\"")]
    private static partial Regex FormatCall();

    /// <summary>
    /// Matches {0}, {1,5} or {0:N0} and captures the index.
    /// </summary>
    [GeneratedRegex(@"\{(\d+)(?:[,:][^}]*)?\}")]
    private static partial Regex Placeholder();
}
