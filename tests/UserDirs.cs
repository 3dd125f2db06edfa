using System.Runtime.CompilerServices;

namespace TalriNor.Tests;

/// <summary>Points the settings and documents folders at a temp folder, so no test touches the user's files.</summary>
static class UserDirs
{
    [ModuleInitializer]
    internal static void Init()
    {
        string home = Directory.CreateTempSubdirectory("talrinor-home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        // GetFolderPath gives "" for a folder that does not exist
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(home, true);
    }
}
