using System;
using SolleVo.Utility.DotNETFramework;

namespace SolleVo.Utility.DotNETFramework.Example
{
    public static class Program
    {
        // Prints the installed .NET version and, given a minimum version,
        // whether the installed version meets it.
        public static int Main(string[] args)
        {
            try
            {
                Console.WriteLine(DotNETFramework.GetInstalledVersion());
                if (args.Length > 0)
                {
                    Console.WriteLine(DotNETFramework.MeetsVersion(args[0]));
                }
                return 0;
            }
            catch (DotNETVersionException oException)
            {
                Console.WriteLine(oException.Message);
                return 1;
            }
        }
    }
}
