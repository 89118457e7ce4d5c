// Stand-in for wyUpdate.exe, the outside updater program (not rebuilt). Asked to check
// ("/quickcheck /justcheck /noerr"), it exits with the code its own setting "exitCode" in
// wyUpdate.exe.config gives (0 no update, 1 error, 2 update available); started without arguments,
// it says that it would update, and exits with 0.
using System;
using System.Configuration;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("wyUpdate stand-in: updating");
            return 0;
        }
        int exitCode = int.Parse(ConfigurationManager.AppSettings["exitCode"] ?? "0");
        Console.WriteLine("wyUpdate stand-in: " + string.Join(" ", args) + " -> " + exitCode);
        return exitCode;
    }
}
