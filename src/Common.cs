using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Text.Json;

namespace AssistantDLL7;

static class Common
{
    /// <summary>
    /// Ensures a directory exists on the file system, creating it, if necessary.
    /// Returns a boolean status, whether it already existed or if it was created.
    /// </summary>
    /// <param name="dirName"></param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool EnsureDirectoryExists(string dirName)
    {
        try
        {
            if (!Directory.Exists(dirName))
                Directory.CreateDirectory(dirName);
        }
        catch
        {
            return false;
        }

        return true;
    }
}
