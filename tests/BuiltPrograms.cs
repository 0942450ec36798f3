/*
 * Helpers that give each test a new empty temporary directory and start a built executable there
 * under mono, with standard input and output redirected so the test can type keys and read what it
 * prints.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    // Starts this repository's built programs under Mono, as a user does.
    static class BuiltPrograms
    {
        public static string NewDirectory()
        {
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            return directory;
        }

        public static Process Start(string exe, string workingDirectory)
        {
            // The executable is looked up next to the test assembly, so the built programs must
            // sit in the test output directory.
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe));
            start.WorkingDirectory = workingDirectory;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }
    }
}
