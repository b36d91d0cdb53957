// Stand-in for the host CAD program's ProxyDllTemplate.tpl, which this project can't ship.
// Each subassembly fills in the placeholders and compiles it into <id>_Proxy.dll; each method
// prints one line naming the call, so a run shows what the host called.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        public void GetLogicalNames() { Print("GetLogicalNames"); }

        public void GetInputParameters() { Print("GetInputParameters"); }

        public void GetOutputParameters() { Print("GetOutputParameters"); }

        public void Draw() { Print("Draw"); }

        private static void Print(string method)
        {
            Console.WriteLine("%SubassemblyClassName_Proxy%." + method + " %XamlFileName_Proxy%.xaml %Version_Proxy%");
        }
    }
}
