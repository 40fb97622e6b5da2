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
        static readonly Type program = Type.GetType("SelviVio.Program, SuperBootStrapper", true);

        static object Call(string methodName, params object[] arguments)
        {
            return program.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        [Fact]
        public void CheckRevitVersionsRunning_IgnoresRevitWithoutVersionResource()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string revit = Path.Combine(folder, "Revit");
            File.Copy("/bin/sleep", revit);
            Process process = Process.Start(revit, "60");
            try
            {
                Assert.NotEmpty(Process.GetProcessesByName("Revit"));
                Assert.False((bool)Call("CheckRevitVersionsRunning", new List<int>() { 22, 23, 24, 25, 26, 27 }));
            }
            finally
            {
                Process.GetProcessById(process.Id).Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
