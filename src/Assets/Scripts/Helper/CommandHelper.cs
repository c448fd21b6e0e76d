/*
 * Runs an executable from the SteamBuilder folder under PathHelper.BuildPath through the shell and
 * blocks until it exits. If the exit code is nonzero, it throws an ApplicationException carrying
 * that code.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace DeckBuildingGame
{
    public static class CommandHelper
    {
        public static void ExecuteSteamCommand(string fileName, string args)
        {
            Process p = new Process();
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.FileName = $"{PathHelper.BuildPath}/SteamBuilder/{fileName}";
            // BuildPath holds forward slashes, so they are turned back into backslashes for the
            // working directory.
            p.StartInfo.WorkingDirectory = PathHelper.BuildPath.Replace('/', '\\');
            p.StartInfo.Arguments = args;
            p.Start();
            // WaitForExit blocks the calling thread until the process ends. The log line below
            // runs only when the exit code is 0.
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                throw new ApplicationException($"ExitCode: {p.ExitCode}");
            }
            UnityEngine.Debug.Log("Steam upload process finished.");
        }
    }
}
