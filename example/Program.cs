using System;
using System.IO;
using Mathcad;

// Does the host program's part with the mcaduser part: loads the user DLLs of the folder given as the
// argument, prints the log and how many libraries were loaded, then frees them.
class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("LoadLibraries: {0}", Manager.LoadLibraries(args[0]));
        if (File.Exists(Manager.LogFile))
        {
            Console.Write(File.ReadAllText(Manager.LogFile));
        }
        Console.WriteLine("Libraries loaded: {0}", Manager.Libraries.Count);
        Manager.FreeLibraries();
    }
}
