/*
 * Installs a Revit add-in. It first confirms that at least one supported Revit release is
 * installed, then waits until no Revit process of a listed major version is running. It then
 * writes the embedded Setup.exe and SelviVio.msi to disk and launches Setup.exe with an elevation
 * request. Main drives this sequence, and its local flag ignoreRemainingChecks stops every later
 * step once a check fails or the user cancels. StartInstallProcess tries the per-user local
 * application data folder first and falls back to the temp folder.
 */
using Autodesk.RevitAddIns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using System.IO;
using System.Reflection;

namespace SelviVio
{
    class Program
    {
        /// <summary>
        /// Title shown on every message box this program raises.
        /// </summary>
        static string applicationDescription = "SelviVio Data Export Setup";
        static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Get the current Windows identity
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                principal.IsInRole(WindowsBuiltInRole.Administrator);

                // verify Revit version installed
                List<RevitVersion> supportedRevitVersions = new List<RevitVersion>() { RevitVersion.Revit2018, RevitVersion.Revit2019, RevitVersion.Revit2020, RevitVersion.Revit2021, RevitVersion.Revit2022, RevitVersion.Revit2023 };
                // Major version numbers compared with ProductMajorPart of each running Revit
                // process, while supportedRevitVersions is matched against installed products.
                List<int> revitAPIVersions = new List<int>() { 22, 23, 24, 25,26,27 };
                var allRevitProducts = RevitProductUtility.GetAllInstalledRevitProducts();
                bool foundOneValidInstall = false;
                bool ignoreRemainingChecks = false;
                foreach (var product in allRevitProducts)
                {
                    // One supported install is enough, and other installed releases are ignored.
                    if (supportedRevitVersions.Contains(product.Version))
                    { foundOneValidInstall = true; }
                }

                if (!foundOneValidInstall)
                {
                    MessageBox.Show($"Installation error.\nRevit must be installed to install this software.", applicationDescription, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Setting this flag skips both the running-process loop and extraction, so
                    // Main ends after this message.
                    ignoreRemainingChecks = true;
                }

                bool firstRun = true;
                // On the first pass with Revit running, the loop only sleeps three seconds and
                // checks again, so the dialog appears from the second pass on. Retry loops without
                // limit until no matching Revit process remains or the user picks Cancel.
                while (ignoreRemainingChecks == false && CheckRevitVersionsRunning(revitAPIVersions) == true)
                {
                    if (firstRun == true)
                    {
                        firstRun = false;
                        // if Revit was run only a few seconds before, give it some time to get going
                        System.Threading.Thread.Sleep(3000);

                    }
                    else
                    {
                        // note that this message is repeated after each retry attempt.  If retry indictaes that Revit is still running, the message is considered still valid, even though it may be different instances 
                        var dialogResponse = MessageBox.Show($"Installation Issue.\nOne or more instances of Revit are running.\nPlease close any Revit processes and press retry.", applicationDescription, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                        if (dialogResponse == DialogResult.Retry)
                        {
                            // give Revit time to close
                            System.Threading.Thread.Sleep(3000);
                        }
                        else
                        {
                            // cancel
                            ignoreRemainingChecks = true;
                        }
                    }
                }

                // run installer, unless cancelled by user
                if (!ignoreRemainingChecks)
                {
                    StartInstallProcess();
                }
            }
            catch
            {
                // Any exception from the install checks, the process inspection or the installer
                // start ends the run here with this generic message.
                MessageBox.Show($"Unexpected Error.", applicationDescription, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }
        static bool CheckRevitVersionsRunning(List<int> versions)
        {
            // Processes named Revit are kept only when the major part of their main module's
            // product version is in the list. Only the count of the result is used.
            var revitInstances = Process.GetProcessesByName("Revit")
                .Where(a => versions.Contains(a.MainModule.FileVersionInfo.ProductMajorPart)).Select(a => a.MainModule.FileVersionInfo)
                .ToList();

            if (revitInstances.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        static void StartInstallProcess()
        {
            try
            {
                // Resolves under the current user's local application data folder, so each user
                // extracts to a separate location.
                string installerExtractPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviVio", "RevitInstaller");

                // extract the installer to the user's own local application data folder, which other users cannot change
                bool success = ExtractInstaller(installerExtractPath);
                if (!success)
                {
                    // extract to a temp location on users machine
                    installerExtractPath = Path.Combine(Path.GetTempPath(), "SelviVioRevitInstaller");
                    // The fallback repeats the same extraction into the temp folder, and any files
                    // written by the first attempt stay where they are.
                    success = ExtractInstaller(installerExtractPath);
                }

                if (!success)
                {
                    MessageBox.Show($"Cannot find suitable location to extract installer", applicationDescription, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The result of RunElevated is ignored, so if the elevated start fails, the
                // program ends without a message.
                RunElevated(Path.Combine(installerExtractPath,"Setup.exe"));
            }
            catch (Exception)
            {
                MessageBox.Show($"Unexpected error.", applicationDescription, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        static bool ExtractInstaller(string extractLocation)
        {
            try
            {
                if (!Directory.Exists(extractLocation))
                {
                    Directory.CreateDirectory(extractLocation);
                }
                // Checks again after creating the folder, and returns false if it still does not
                // exist. Exceptions from CreateDirectory go to the catch, which also returns
                // false.
                if (!Directory.Exists(extractLocation))
                {
                    return false;
                }

                // Names must match the manifest resource names in this assembly. The msi is
                // written beside Setup.exe only after Setup.exe was written.
                bool success = WriteEmbeddedFile("SuperBootStrapper.Setup.exe", Path.Combine(extractLocation, "Setup.exe"));
                if (success)
                {
                    success = WriteEmbeddedFile("SuperBootStrapper.SelviVio.msi", Path.Combine(extractLocation, "SelviVio.msi"));
                }
                return success;
            }
            catch
            {
                return false;
            }

        }

        static bool RunElevated(string fileName)
        {
            if (fileName != String.Empty)
            {
                ProcessStartInfo prc = new ProcessStartInfo();
                // With UseShellExecute set, the runas verb asks Windows to start the file elevated
                // through a UAC prompt.
                prc.Verb = "runas";
                prc.UseShellExecute = true;
                prc.FileName = fileName;
                try
                {
                    // Returns once the process has started, without waiting for setup to finish.
                    Process.Start(prc);
                    return true;
                }
                catch (Win32Exception)
                {
                    //Do nothing. Probably the user canceled the UAC window
                }
            }
            return false;
        }
        static bool WriteEmbeddedFile(string embededResourceName, string outputFilePath)
        {
            try
            {
                // Returns null when no resource has this name, and the method then returns false.
                Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(embededResourceName);

                if (input != null)
                {
                    // The buffer is sized to the whole resource. File.WriteAllBytes overwrites any
                    // existing file at the output path.
                    byte[] buffer = new byte[input.Length];
                    input.Read(buffer, 0, buffer.Length);

                    File.WriteAllBytes(outputFilePath, buffer);
                    return true;
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.ToString()); }

            return false;
        }

    }
}
