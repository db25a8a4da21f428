// Stand-in for BepInEx.Paths: the folder holding the .cfg files, set by whoever starts the plug-in.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
