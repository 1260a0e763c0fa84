using System.IO;
using BepInEx;

namespace TelviVia.Core;

/// <summary>
/// Machine-local files (dev profiles and the like) sit in one folder under the BepInEx config
/// folder, next to the .cfg files users already know where to find. Only the path is built here;
/// writers create the folder when they first save.
/// </summary>
internal static class TelviViaPaths
{
    internal const string LocalDataFolderName = "TelviVia";

    internal static string LocalDataFile(string fileName)
    {
        // Only the file name is kept, so a caller cannot point outside the folder.
        return Path.Combine(Paths.ConfigPath, LocalDataFolderName, Path.GetFileName(fileName ?? string.Empty));
    }
}
