/*
 * Static paths fixed at class initialisation. SavePath is under Unity's persistent data path and
 * ends in a slash. BuildPath is a Build folder under the process's current directory with
 * backslashes turned into forward slashes, so C:\Proj gives C:/Proj/Build.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public static class PathHelper
    {
        public static string SavePath = $"{Application.persistentDataPath}/Save/";
        public static string BuildPath = $"{System.Environment.CurrentDirectory}\\Build".Replace('\\', '/');
    }
}
