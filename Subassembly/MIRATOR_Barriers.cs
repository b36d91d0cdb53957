/*
 * Builds, when needed, a proxy assembly from a text template and then forwards calls to one shared
 * instance of its class by reflection. The static constructor decides whether to recompile,
 * compiles with the C# code provider, and loads the proxy's type and four methods into static
 * fields. Every wrapper object shares that state, so the wrapper methods work only after the
 * constructor has finished. An exception thrown there reaches callers as a
 * TypeInitializationException on first use of the class.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;

namespace Subassembly
{
    /// <summary>
    /// Loads the compiled proxy of the barrier subassembly and forwards calls to it.
    /// </summary>
    internal class MIRATOR_Barriers
    {
        /// <summary>
        /// A single proxy instance is shared by every wrapper object and is created once in
        /// InitializeMethods.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        static MIRATOR_Barriers()
        {
            // The proxy DLL sits beside this assembly, while the template is read from the running
            // executable's folder, so the two folders can differ.
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllPath = Path.Combine(assemblyFolder, "ed80bf3875d74556aab6679c254c0f06_Proxy.dll");
            string applicationFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templatePath = Path.Combine(applicationFolder, "ProxyDllTemplate.tpl");
            bool compileNeeded = false;

            // Recompile when the DLL is missing, or when the template exists and was written later
            // than the DLL. If the template is absent, an existing DLL is reused as it is.
            if (!File.Exists(proxyDllPath))
            {
                compileNeeded = true;
            }
            else
            {
                if (File.Exists(templatePath))
                {
                    DateTime proxyTime = File.GetLastWriteTime(proxyDllPath);
                    DateTime templateTime = File.GetLastWriteTime(templatePath);
                    if (proxyTime < templateTime) compileNeeded = true;
                }
            }

            if (compileNeeded)
            {
                // When the DLL is missing this read needs the template; without it
                // File.ReadAllText throws and class initialization fails.
                string template = File.ReadAllText(templatePath);
                // The placeholders in the template are replaced with literal text, so the proxy is
                // compiled with this class name and these fixed values.
                string sourceCode = template.Replace("%SubassemblyClassName_Proxy%", "MIRATOR_Barriers");
                sourceCode = sourceCode.Replace("%XamlFileName_Proxy%", "ed80bf3875d74556aab6679c254c0f06");
                sourceCode = sourceCode.Replace("%Version_Proxy%", "10.4.524.0");
                string[] references = new string[]
                {
                    "System.Windows.Forms.dll",
                    "Microsoft.CSharp.dll",
                    "System.dll"
                };
                // The old DLL is deleted before compiling so that the compiler writes a fresh file
                // at the same path.
                if (File.Exists(proxyDllPath)) File.Delete(proxyDllPath);
                CompileCodes(sourceCode, references, proxyDllPath);
            }

            InitializeMethods(proxyDllPath);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw if the type is absent; the catch below then
                // throws it on with its cause.
                Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.MIRATOR_Barriers", true);
                // GetMethod returns null for a name the proxy does not declare, so such a gap
                // shows up only when the matching wrapper below is called.
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (System.Exception ex)
            {
                throw new ApplicationException("Failed to load proxy assembly!", ex);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information, and GenerateExecutable set to false
            // makes the output a library.
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
                if (results.Errors.HasErrors)
                {
                    StringBuilder messages = new StringBuilder();
                    // Every compiler error, not only the first, is joined into the exception
                    // message.
                    foreach (CompilerError compilerError in results.Errors) messages.AppendLine(compilerError.ToString());
                    throw new ApplicationException("Failed to compile assembly from source!" + messages.ToString());
                }
            }
        }

        public void Draw()
        {
            // Each wrapper invokes its proxy method with no arguments on the shared instance. An
            // exception inside that method arrives wrapped in a TargetInvocationException.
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
