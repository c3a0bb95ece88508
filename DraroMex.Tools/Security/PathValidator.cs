namespace DraroMex.Tools.Security;

/// <summary>
/// Keeps tool paths inside a base directory: a relative or absolute path is accepted only when it
/// resolves, after "..", to the base directory or somewhere below it.
/// </summary>
public static class PathValidator
{
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// True when <paramref name="path"/> resolves inside <paramref name="baseDir"/>; otherwise
    /// false with the reason in <paramref name="error"/>.
    /// </summary>
    public static bool IsPathSafe(string path, string baseDir, out string error)
    {
        error = string.Empty;
        try
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path, root));
            var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            if (full.Equals(root, PathComparison) || full.StartsWith(prefix, PathComparison))
                return true;

            error = $"Path '{path}' is outside the allowed directory";
            return false;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = $"Invalid path '{path}': {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Returns the full path of <paramref name="path"/> resolved against <paramref name="baseDir"/>;
    /// throws <see cref="UnauthorizedAccessException"/> when it lies outside.
    /// </summary>
    public static string ResolveSafe(string path, string baseDir)
    {
        if (!IsPathSafe(path, baseDir, out var error))
            throw new UnauthorizedAccessException(error);
        return Path.GetFullPath(path, Path.GetFullPath(baseDir));
    }
}
