// Stand-in for the product's setup bootstrapper, which hands SelviVio.msi to Windows Installer.
// It only names the package it would install, found in its own folder.
using System;
using System.IO;

namespace Setup
{
    class Program
    {
        static int Main(string[] args)
        {
            string msiPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelviVio.msi");
            if (!File.Exists(msiPath))
            {
                Console.WriteLine($"Cannot find {msiPath}");
                return 1;
            }
            Console.WriteLine($"Installing {msiPath} ({new FileInfo(msiPath).Length} bytes)");
            return 0;
        }
    }
}
