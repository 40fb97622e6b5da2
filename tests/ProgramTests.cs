/*
 * Tests call private static methods of SelviVio.Program in the SuperBootStrapper assembly through
 * reflection, checking installer extraction, starting a file, and detection of running Revit
 * processes. Each test works in its own random temp folder, and the extraction test briefly
 * redirects XDG_DATA_HOME, which is process-wide state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace SuperBootStrapper.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// With throwOnError true, a missing assembly or type fails type initialization, so every
        /// test fails.
        /// </summary>
        static readonly Type program = Type.GetType("SelviVio.Program, SuperBootStrapper", true);

        static object Call(string methodName, params object[] arguments)
        {
            // Only non-public static methods are found; the arguments must match the target's
            // parameters or Invoke throws.
            return program.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        static string NewTempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        static byte[] EmbeddedFile(string embededResourceName)
        {
            MemoryStream output = new MemoryStream();
            // GetManifestResourceStream returns null for an unknown resource name, so a wrong name
            // fails here with an exception.
            program.Assembly.GetManifestResourceStream(embededResourceName).CopyTo(output);
            return output.ToArray();
        }

        [Fact]
        public void StartInstallProcess_ExtractsEmbeddedInstallerUnderUsersOwnFolder()
        {
            string previousDataFolder = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string folder = NewTempFolder();
            // The test expects StartInstallProcess to write into SelviVio/RevitInstaller under
            // this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try
            {
                Call("StartInstallProcess");
                string installerFolder = Path.Combine(folder, "SelviVio", "RevitInstaller");
                Assert.Equal(EmbeddedFile("SuperBootStrapper.Setup.exe"), File.ReadAllBytes(Path.Combine(installerFolder, "Setup.exe")));
                Assert.Equal(EmbeddedFile("SuperBootStrapper.SelviVio.msi"), File.ReadAllBytes(Path.Combine(installerFolder, "SelviVio.msi")));
            }
            finally
            {
                // Restoring the old value, or removing it when it was null, keeps later tests
                // unaffected.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataFolder);
            }
        }

        [Fact]
        public void ExtractInstaller_FailsWhereFolderCannotBeCreated()
        {
            string folder = NewTempFolder();
            // A plain file named SelviVio blocks creating the directory, so ExtractInstaller must
            // report false rather than throw.
            File.WriteAllText(Path.Combine(folder, "SelviVio"), String.Empty);
            Assert.False((bool)Call("ExtractInstaller", Path.Combine(folder, "SelviVio", "RevitInstaller")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RunElevated_StartsOnlyAnExistingFile()
        {
            string folder = NewTempFolder();
            Assert.False((bool)Call("RunElevated", String.Empty));
            Assert.False((bool)Call("RunElevated", Path.Combine(folder, "Setup.exe")));
            // Extraction puts Setup.exe in the folder, so the next call finds an existing file.
            Assert.True((bool)Call("ExtractInstaller", folder));
            Assert.True((bool)Call("RunElevated", Path.Combine(folder, "Setup.exe")));
        }

        [Fact]
        public void CheckRevitVersionsRunning_IgnoresRevitWithoutVersionResource()
        {
            string folder = NewTempFolder();
            string revit = Path.Combine(folder, "Revit");
            // The copied sleep binary has the process name Revit but none of Revit's version
            // resources.
            File.Copy("/bin/sleep", revit);
            Process process = Process.Start(revit, "60");
            try
            {
                Assert.NotEmpty(Process.GetProcessesByName("Revit"));
                Assert.False((bool)Call("CheckRevitVersionsRunning", new List<int>() { 22, 23, 24, 25, 26, 27 }));
            }
            finally
            {
                // The sleeper would otherwise keep running for 60 seconds.
                Process.GetProcessById(process.Id).Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
