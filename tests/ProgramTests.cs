/*
 * Tests ReverseEnvVar.exe end to end under Mono, each in a child process with its own environment.
 * Each test first writes or deletes the JSON settings file, then checks either the text the exe
 * copied or the registry entries it left. Copy goes through the helper exe, which runs the
 * program's Main and prints the clipboard; Run builds the environment, reads standard output and
 * enforces a timeout. The registry tests seed a file-backed Mono registry under RegistryDir with a
 * shell script. This process reads that same registry because the static constructor points
 * MONO_REGISTRY_PATH at it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ReverseEnvVar.Tests
{
    /// <summary>
    /// Runs the real ReverseEnvVar.exe in a child process with an environment of its own. The tests
    /// share the settings file beside the exe, so they stay in one class and never run in parallel.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// CodeBase is a file URI, so LocalPath turns it into a plain path; the exe, the settings
        /// file and the fake home all sit under this directory.
        /// </summary>
        static readonly string Dir = Path.GetDirectoryName(new Uri(typeof(ProgramTests).Assembly.CodeBase).LocalPath);
        static readonly string ConfigFile = Path.Combine(Dir, "ReverseEnvVar.json");
        static readonly string Home = Path.Combine(Dir, "home");
        static readonly string RegistryDir = Path.Combine(Dir, "registry");

        /// <summary>
        /// Run gives each child the same MONO_REGISTRY_PATH, so the registry the children write is
        /// the one the assertions read.
        /// </summary>
        static ProgramTests()
        {
            // Read before this process's first registry call.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDir);
        }

        /// <summary>Runs the exe through ClipboardHelper and returns what it copied.</summary>
        static string Copy(string arguments, params string[] variables)
        {
            return Run("ReverseEnvVar.Tests.exe", arguments, variables);
        }

        static string Run(string program, string arguments, params string[] variables)
        {
            // The program path is quoted so spaces survive, but arguments are appended as given,
            // so callers add their own quoting.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, program) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir,
            };
            // Clearing stops the test runner's own variables from becoming prefixes in auto mode;
            // only the search path and the display settings the clipboard needs are passed on.
            info.EnvironmentVariables.Clear();
            info.EnvironmentVariables["PATH"] = Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["DISPLAY"] = Environment.GetEnvironmentVariable("DISPLAY");
            info.EnvironmentVariables["XAUTHORITY"] = Environment.GetEnvironmentVariable("XAUTHORITY");
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDir;
            foreach (string variable in variables)
            {
                // The split is at the first '=', so a value may itself contain '=';
                // "DATA=/rev/data" sets DATA to "/rev/data".
                int equals = variable.IndexOf('=');
                info.EnvironmentVariables[variable.Substring(0, equals)] = variable.Substring(equals + 1);
            }
            using (Process process = Process.Start(info))
            {
                // Output is read asynchronously before waiting, so a child that fills the pipe
                // cannot block while the parent waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                    throw new TimeoutException(program + " " + arguments + " did not end; an error box may be open.");
                }
                // The child has exited by now, so the read task completes with all of its output.
                return output.Result;
            }
        }

        static void SeedRegistry()
        {
            // Deleting first means each test starts from exactly the keys the script seeds.
            if (Directory.Exists(RegistryDir)) Directory.Delete(RegistryDir, true);
            string script = Path.Combine(Dir, "..", "..", "..", "..", "stubs", "classes-root.sh");
            Process.Start(new ProcessStartInfo("sh", "\"" + script + "\"") { UseShellExecute = false }).WaitForExit();
        }

        [Fact]
        public void AutoModeReplacesTheLeadingPartWithTheFirstPrefixingVariable()
        {
            File.WriteAllText(ConfigFile, "{}");
            // Case is ignored when matching the prefix, and the rest of the path keeps its own
            // spelling.
            Assert.Equal("%DATA%/sub/file.txt", Copy("/Rev/Data/sub/file.txt", "DATA=/rev/data"));
            // A path equal to the value, or under a value of three characters or fewer, stays.
            Assert.Equal("/rev/data", Copy("/rev/data", "DATA=/rev/data"));
            Assert.Equal("/rv/file.txt", Copy("/rv/file.txt", "DATA=/rv"));
            // The value must end at a separator in the path, or end with one itself.
            Assert.Equal("/rev/database/x", Copy("/rev/database/x", "DATA=/rev/data"));
            // Here the value ends with '/', so that separator becomes part of the variable and
            // "/rev/data/x" becomes "%DATA%x".
            Assert.Equal("%DATA%x", Copy("/rev/data/x", "DATA=/rev/data/"));
        }

        [Fact]
        public void ManualModeDropsTheFirstSegmentsAndPutsThePrefixBefore()
        {
            // Splitting "/home/docs/a.txt" on '/' gives "", "home", "docs", "a.txt"; dropping two
            // leaves "docs/a.txt", which is joined to the prefix with '/'.
            File.WriteAllText(ConfigFile, "{\"AutoMode\":false,\"ReplaceFirstPathElements\":2,\"ReplaceWith\":\"%HOMESHARE%\"}");
            // The empty segment before the leading separator counts as one.
            Assert.Equal("%HOMESHARE%/docs/a.txt", Copy("/home/docs/a.txt"));
        }

        [Fact]
        public void MissingSettingsAreWrittenWithTheDefaultsAndAutoModeRuns()
        {
            File.Delete(ConfigFile);
            Assert.Equal("%DATA%/x", Copy("/rev/data/x", "DATA=/rev/data"));
            // Defaults are compared as exact text, so the key order and formatting of the written
            // JSON matter.
            Assert.Equal("{\"AutoMode\":true,\"ReplaceFirstPathElements\":3,\"ReplaceWith\":\"%userprofile%\",\"ShowMessagebox\":false}",
                File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void NoPathCopiesNothingAndWritesNoSettings()
        {
            File.Delete(ConfigFile);
            Assert.Equal("", Copy(""));
            Assert.False(File.Exists(ConfigFile));
        }

        [Fact]
        public void InstallAddsTheEntryUnderBothKeys()
        {
            SeedRegistry();
            // A quoted "-i" counts as -i.
            Run("ReverseEnvVar.exe", "'\"-i\"'");
            foreach (string baseKey in new[] { "*", "Directory" })
            {
                using (RegistryKey entry = Registry.ClassesRoot.OpenSubKey(baseKey + @"\shell\ReverseEnvVar"))
                {
                    Assert.Equal("Universellen Pfad kopieren", entry.GetValue(""));
                    string icon = (string)entry.GetValue("Icon");
                    Assert.StartsWith(Home, icon);
                    Assert.True(File.Exists(icon));
                    // The command quotes both the exe path and the %1 placeholder, so paths
                    // containing spaces reach the program as one argument.
                    Assert.Equal("\"" + Path.Combine(Dir, "ReverseEnvVar.exe") + "\" \"%1\"", entry.OpenSubKey("command").GetValue(""));
                }
            }
        }

        [Fact]
        public void UninstallRemovesTheEntry()
        {
            SeedRegistry();
            Run("ReverseEnvVar.exe", "-i");
            Run("ReverseEnvVar.exe", "/u");
            // Uninstall removes only the program's own entry, and the shared shell key it sat
            // under remains.
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(@"*\shell"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"*\shell\ReverseEnvVar"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"Directory\shell\ReverseEnvVar"));
        }
    }
}
