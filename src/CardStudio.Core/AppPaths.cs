namespace CardStudio.Core;

/// <summary>Per-user folders and files of the program, in the same place the licence key is kept.</summary>
public static class AppPaths
{
    public static string DataDirectory { get; } = Path.Combine(OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CardStudio");

    public static string CrashLogPath => Path.Combine(DataDirectory, "crash.log");

    /// <summary>Where pictures and icons packed in a project file are restored when their originals are gone.</summary>
    public static string ProjectAssetsDirectory => Path.Combine(DataDirectory, "ProjectAssets");
}
