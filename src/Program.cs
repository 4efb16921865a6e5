/*
 * Entry point: a first argument lists assembly search directories, split on the platform path
 * separator, then the build program runs and any exception becomes exit code 1.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;

public class Program
{
    static string[] s_AssemblySearchDirs;

    static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
    {
        var alreadyLoadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
        if (alreadyLoadedAssembly != null)
            return alreadyLoadedAssembly;

        foreach (var dir in s_AssemblySearchDirs)
        {
            var fileName = dir + '/' + args.Name.Split(',')[0];
            var f = fileName + ".dll";
            if (File.Exists(f))
                return Assembly.LoadFrom(f);
            f = fileName + ".exe";
            if (File.Exists(f))
                return Assembly.LoadFrom(f);
        }
        return null;
    }

    static int Main(string[] args)
    {
        try
        {
            if (args.Length != 0)
            {
                s_AssemblySearchDirs = args[0].Split(Path.PathSeparator);
                AppDomain.CurrentDomain.AssemblyResolve += MyResolveEventHandler;
            }

            // The whole args array, including the search-directory entry, is still passed on to
            // the build program.
            PlayerBuildProgramTypeWrapper.Run(args);
        }
        catch (Exception e)
        {
            return HandleException(e);
        }
        return 0;
    }

    static int HandleException(Exception e)
    {
        // Unwraps nested TargetInvocationException layers so the inner exception is the one
        // printed.
        if (e is TargetInvocationException)
            return HandleException(e.InnerException);

        Console.WriteLine(e.ToString());
        return 1;
    }
}
