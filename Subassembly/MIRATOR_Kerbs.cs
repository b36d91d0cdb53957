/*
 * Builds a proxy assembly at runtime from a template file, loads it, and forwards four
 * parameterless calls to it through reflection. The static constructor checks whether the DLL
 * beside this assembly is missing or older than the template, rebuilds it if so, then calls
 * InitializeMethods to fill the static MethodInfo fields and create one shared proxy instance.
 * Every instance of this class forwards to that same proxy object.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Subassembly
{
    class MIRATOR_Kerbs
    {
        static object _subassemblyProxy = null;
        static MethodInfo _DrawMethod = null;
        static MethodInfo _GetLogicalNamesMethod = null;
        static MethodInfo _GetInputParametersMethod = null;
        static MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// Runs once per process, before first use. If the proxy DLL exists but the template is
        /// missing, the existing DLL is loaded.
        /// </summary>
        static MIRATOR_Kerbs()
        {
            // The proxy DLL sits next to this assembly, but the template is looked up next to the
            // host executable, so the two folders can differ.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDll = Path.Combine(dir, "2a389821366c437db6e760428bd2ea35_Proxy.dll");

            string tplDir = Path.GetDirectoryName(Application.ExecutablePath);
            string tplProxyFile = Path.Combine(tplDir, "ProxyDllTemplate.tpl");

            bool compileNeeded = false;
            if (!File.Exists(proxyDll))
            {
                compileNeeded = true;
            }
            else
            {
                if (File.Exists(tplProxyFile))
                {
                    DateTime proxyTime = File.GetLastWriteTime(proxyDll);
                    DateTime tplTime = File.GetLastWriteTime(tplProxyFile);
                    // The DLL is rebuilt when the template is newer: a DLL written at 09:00 and a
                    // template saved at 10:00 gives proxyTime < tplTime.
                    if (proxyTime < tplTime)
                        compileNeeded = true;
                }
            }
            if (compileNeeded)
            {
                // Without a template, this line is reached only when the DLL is also missing;
                // ReadAllText then throws, and the error comes out of the type initializer.
                string sourceCodes = File.ReadAllText(tplProxyFile);
                // Placeholders are replaced as literal text, and any placeholder not listed here
                // stays in the source given to the compiler.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "MIRATOR_Kerbs");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "2a389821366c437db6e760428bd2ea35");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "10.4.524.0");

                string winFormsDllsPath = "System.Windows.Forms.dll";
                string microsoftCSharpDllsPath = "Microsoft.CSharp.dll";
                string coreDllsPath = "System.dll";

                string[] assembliesReferenced = new string[]
                    {
                        winFormsDllsPath,
                        microsoftCSharpDllsPath,
                        coreDllsPath
                    };

                // The old DLL is removed first, so after a failed compile no outdated copy is left
                // to load on a later run.
                if (File.Exists(proxyDll))
                    File.Delete(proxyDll);
                CompileCodes(sourceCodes, assembliesReferenced, proxyDll);
            }

            InitializeMethods(proxyDll);
        }


        /// <summary>
        /// Any failure, such as a missing type or a load error, is thrown on with its cause.
        /// </summary>
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly a = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw instead of returning null when the type is
                // absent.
                Type t = a.GetType("Autodesk.SubassemblyComposer.CivilRuntime.MIRATOR_Kerbs", true);
                _DrawMethod = t.GetMethod("Draw");
                _GetLogicalNamesMethod = t.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = t.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = t.GetMethod("GetOutputParameters");   

                _subassemblyProxy = Activator.CreateInstance(t);
            }
            catch (System.Exception ex)
            {
                throw new System.ApplicationException("Failed to load proxy assembly!", ex);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument turns on debug information, and the assembly is written to
            // outputDLLPath on disk.
            CompilerParameters cp = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            cp.GenerateExecutable = false;

            using (CSharpCodeProvider csharpProvider = new CSharpCodeProvider())
            {
                CompilerResults cr = csharpProvider.CompileAssemblyFromSource(cp, sourceCodes);

                if (cr.Errors.HasErrors)
                {
                    // All compiler messages are appended to the exception text, one per line.
                    throw new System.ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, cr.Errors.Cast<CompilerError>()));
                }
            }
        }

        /// <summary>
        /// The proxy's return value is discarded, and exceptions raised inside the proxy arrive
        /// wrapped in TargetInvocationException.
        /// </summary>
        public void Draw()
        {
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }
		public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }
		public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }
		public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
