/*
 * Manages launch at login by writing or deleting one desktop entry in the user's autostart
 * directory. The entry's Exec line is built from the running process path plus the background
 * argument, quoted per the Desktop Entry rules. Status is always read back from the file rather
 * than kept in memory, so edits made outside the app show up.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Talrelix.Desktop.Services;

/// <summary>
/// Starts Talrelix at login on Linux desktops through an XDG autostart entry
/// ($XDG_CONFIG_HOME/autostart/talrelix.desktop) that runs the program with <see cref="TalrelixAppHost.BackgroundArgument"/>.
/// Other platforms are not supported by this build.
/// </summary>
public sealed class XdgAutostartLaunchAtLoginService : ILaunchAtLoginService
{
    private const string EntryFileName = "talrelix.desktop";

    public bool IsSupported => OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD();

    public bool ShouldEnableOnFirstRun => false;

    public bool ShouldOfferUserOptIn => IsSupported;

    internal static string AutostartDirectory
    {
        get
        {
            var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A blank or relative XDG_CONFIG_HOME is ignored, and the user profile's .config
            // folder is used instead.
            if (string.IsNullOrWhiteSpace(configHome) || !Path.IsPathRooted(configHome))
            {
                configHome = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".config");
            }

            return Path.Combine(configHome, "autostart");
        }
    }

    internal static string EntryPath => Path.Combine(AutostartDirectory, EntryFileName);

    public async Task<LaunchAtLoginStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
        {
            return LaunchAtLoginStatus.Unavailable;
        }

        if (!File.Exists(EntryPath))
        {
            return LaunchAtLoginStatus.Disabled;
        }

        var lines = await File.ReadAllLinesAsync(EntryPath, cancellationToken).ConfigureAwait(false);
        // An existing file still counts as disabled when any line, after trimming, is exactly
        // Hidden=true or X-GNOME-Autostart-enabled=false. Other spacing or casing around '=' is
        // not recognised.
        var disabled = lines.Any(static line =>
            line.Trim() is "Hidden=true" or "X-GNOME-Autostart-enabled=false");
        return disabled ? LaunchAtLoginStatus.Disabled : LaunchAtLoginStatus.Enabled;
    }

    public async Task<LaunchAtLoginStatus> SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
        {
            return LaunchAtLoginStatus.Unavailable;
        }

        if (!enabled)
        {
            // Disabling removes the entry entirely rather than writing Hidden=true into it.
            File.Delete(EntryPath);
            return LaunchAtLoginStatus.Disabled;
        }

        Directory.CreateDirectory(AutostartDirectory);
        var entry = new StringBuilder()
            .AppendLine("[Desktop Entry]")
            .AppendLine("Type=Application")
            .AppendLine("Name=Talrelix")
            .AppendLine("Exec=" + CreateExecLine())
            .AppendLine("Terminal=false")
            .AppendLine("X-GNOME-Autostart-enabled=true")
            .ToString();
        await File.WriteAllTextAsync(EntryPath, entry, cancellationToken).ConfigureAwait(false);
        // The returned status is re-read from the file just written instead of assumed to be
        // Enabled.
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    public void OpenSystemSettings()
    {
        Directory.CreateDirectory(AutostartDirectory);
        // Opens the autostart folder with the desktop's default handler. The folder is created
        // first so there is always something to open.
        using var process = Process.Start(new ProcessStartInfo(AutostartDirectory)
        {
            UseShellExecute = true
        });
    }

    internal static string CreateExecLine()
    {
        var processPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("The program's path is unknown.");
        var arguments = new List<string> { processPath };

        // Under the shared "dotnet" host the program itself is the entry assembly it runs.
        if (string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.Ordinal)
            && Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entryAssembly)
        {
            arguments.Add(entryAssembly);
        }

        arguments.Add(TalrelixAppHost.BackgroundArgument);
        // Each argument is quoted on its own and the results are joined by spaces. A plain path
        // stays bare, while a path with a space is wrapped in double quotes.
        return string.Join(' ', arguments.Select(QuoteExecArgument));
    }

    // Desktop Entry Specification: quote arguments with reserved characters, escape ", `, $ and \
    // inside quotes, and double % (field codes).
    private static string QuoteExecArgument(string argument)
    {
        // Percent signs are doubled first, so a literal '%' in a path is not read as a field code
        // such as %f.
        var escaped = argument.Replace("%", "%%", StringComparison.Ordinal);
        // A non-empty argument with no reserved character is returned bare. An empty argument
        // falls through and becomes a pair of double quotes.
        if (escaped.Length > 0 && !escaped.Any(static c => " \t\n\"'\\><~|&;$*?#()`".Contains(c)))
        {
            return escaped;
        }

        var builder = new StringBuilder("\"");
        foreach (var c in escaped)
        {
            // Only these four characters get a backslash, e.g. /my dir/a$b becomes "/my dir/a\$b".
            if (c is '"' or '`' or '$' or '\\')
            {
                builder.Append('\\');
            }

            builder.Append(c);
        }

        return builder.Append('"').ToString();
    }
}
