/*
 * Starts the host assembly under dotnet in a fresh temporary game folder and returns its stdout
 * followed by its stderr, for tests that check output text and the files written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltraRT.Tests
{
    /// <summary>Runs the start (examples/Host) in its own process, as the README's command does.</summary>
    internal static class HostRun
    {
        public static string NewGame() => Directory.CreateTempSubdirectory("ultrart-").FullName;

        public static string Run(string game, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = game };
            psi.ArgumentList.Add(typeof(Host.Program).Assembly.Location);
            foreach (var a in new[] { "--game", game }.Concat(args)) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up
            // and block the child.
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output + err.Result;
        }
    }
}
