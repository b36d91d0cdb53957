using System;
using System.Reflection;

namespace Subassembly.Example
{
    /// <summary>
    /// Does the host program's part: creates each subassembly named on the command line from
    /// Subassembly.dll by its class name and calls it in the host's order.
    /// </summary>
    internal static class Host
    {
        private static void Main(string[] args)
        {
            Assembly plugin = Assembly.Load("Subassembly");
            foreach (string className in args)
            {
                object subassembly = Activator.CreateInstance(plugin.GetType("Subassembly." + className, true));
                foreach (string method in new string[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                {
                    subassembly.GetType().GetMethod(method).Invoke(subassembly, null);
                }
            }
        }
    }
}
