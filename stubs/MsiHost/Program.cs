// Stand-in for Windows Installer, the host program that loads this custom-action library: it does
// the host's part alone. It calls the [CustomAction] method named by its argument, as the
// CustomAction table names an entry point, with a null Session (neither action reads it, and DTF's
// Session needs msi.dll), prints the ActionResult and exits 0 for Success (the install goes on),
// else 1 (it stops). A name that no [CustomAction] method carries gives exit code 2.
using MelroTo;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Reflection;

namespace MsiHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string entryPoint = args.Length > 0 ? args[0] : "";
            var method = typeof(CustomActions).GetMethod(entryPoint, BindingFlags.Public | BindingFlags.Static);
            if (method == null || method.GetCustomAttribute<CustomActionAttribute>() == null)
            {
                Console.Error.WriteLine("No custom action has the entry point \"" + entryPoint + "\".");
                return 2;
            }
            var result = (ActionResult)method.Invoke(null, new object[] { null });
            Console.WriteLine(result);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
