// Stand-in for Revit's RevitAddInUtility library, which ships with Revit, a CAD host these machines lack.
// It holds only the members that the setup program calls. The installed Revit products are read from the
// environment variable REVIT_INSTALLED, a comma-separated list of Revit years such as "2019,2023".
using System;
using System.Collections.Generic;

namespace Autodesk.RevitAddIns
{
    public enum RevitVersion
    {
        Revit2018,
        Revit2019,
        Revit2020,
        Revit2021,
        Revit2022,
        Revit2023
    }

    public class RevitProduct
    {
        public RevitVersion Version { get; set; }
    }

    public static class RevitProductUtility
    {
        public static List<RevitProduct> GetAllInstalledRevitProducts()
        {
            List<RevitProduct> products = new List<RevitProduct>();
            string installed = Environment.GetEnvironmentVariable("REVIT_INSTALLED") ?? String.Empty;
            foreach (string year in installed.Split(','))
            {
                if (Enum.TryParse("Revit" + year.Trim(), out RevitVersion version))
                {
                    products.Add(new RevitProduct() { Version = version });
                }
            }
            return products;
        }
    }
}
