using System;

internal static class Program
{
    private static int Main(string[] args)
    {
        // The launcher sits in the client folder, so that folder is the default.
        string clientDirectory = args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            Console.WriteLine(ClientUpdater.ApplyUpdates(clientDirectory, (percent, status) => Console.WriteLine(percent + "% " + status)));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
