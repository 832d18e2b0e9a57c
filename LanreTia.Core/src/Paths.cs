namespace LanreTia.Core;

/// <summary>Where the helper keeps its per-user files.</summary>
public static class Paths
{
    /// <summary>The per-user cache folder, created when missing.</summary>
    public static string CacheRoot()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "LanreTia");
        Directory.CreateDirectory(root);
        return root;
    }

    public static string LogFile(string? root) => Path.Combine(root ?? CacheRoot(), "lanretia.log");
}
