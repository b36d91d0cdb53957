/*
 * Makes sure a compiled proxy DLL exists next to this assembly, then loads it and forwards calls
 * to it. The static constructor rebuilds the proxy from a text template when the DLL is missing or
 * older than the template, filling in placeholders and compiling the result in memory. It then
 * loads the DLL by reflection, caches four parameterless methods and creates one proxy instance.
 * The public instance methods call those cached methods on that shared proxy.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class MIRATOR_Batters
    {
        /// <summary>
        /// Static state: every MIRATOR_Batters instance shares one proxy object and these method
        /// handles, all set once when the type is first used.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        static MIRATOR_Batters()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The proxy DLL sits beside this assembly, but the template is looked up beside the
            // host executable, which can be a different folder.
            var rootDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var proxyDll = Path.Combine(rootDir, "c002a838b5064c13879fff00d6435022_Proxy.dll");

            var applicationDir = Path.GetDirectoryName(Application.ExecutablePath);
            var tplFile = Path.Combine(applicationDir, "ProxyDllTemplate.tpl");
            // A missing proxy always forces a compile. An existing proxy is rebuilt only if the
            // template exists and is newer; with no template, the existing proxy is used as it is.
            var needCompile = false;
            if (!File.Exists(proxyDll))
                needCompile = true;
            else
            {
                if (File.Exists(tplFile))
                {
                    var proxyLastWriteTime = File.GetLastWriteTime(proxyDll);
                    var tplLastWriteTime = File.GetLastWriteTime(tplFile);
                    // For example, a proxy written at 10:00 and a template saved at 10:05 give
                    // 10:00 < 10:05, so the proxy is recompiled.
                    if (proxyLastWriteTime < tplLastWriteTime)
                        needCompile = true;
                }
            }

            if (needCompile)
            {
                // Compiling needs the template to exist. If it is missing, this read throws inside
                // the static constructor, and the type then fails to initialize with a
                // TypeInitializationException.
                var proxyCodes = File.ReadAllText(tplFile);
                proxyCodes = proxyCodes.Replace("%SubassemblyClassName_Proxy%", "MIRATOR_Batters");
                proxyCodes = proxyCodes.Replace("%XamlFileName_Proxy%", "c002a838b5064c13879fff00d6435022");
                proxyCodes = proxyCodes.Replace("%Version_Proxy%", "10.4.524.0");

                var winFormsAssemblyName = "System.Windows.Forms.dll";
                var cSharpAssemblyName = "Microsoft.CSharp.dll";
                var systemAssemblyName = "System.dll";
                var references = new string[] { winFormsAssemblyName, cSharpAssemblyName, systemAssemblyName };

                // The old proxy is removed first so that the compiler writes a fresh file at the
                // same path.
                if (File.Exists(proxyDll))
                    File.Delete(proxyDll);
                CompileCodes(proxyCodes, references, proxyDll);
            }

            // This runs whether or not a compile happened, so a current proxy is loaded without
            // rebuilding it.
            InitializeMethods(proxyDll);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                var assembly = Assembly.LoadFrom(dllFile);
                // The second argument makes a missing type throw; that throw and any other load
                // failure are thrown on below with their cause.
                var subassemblyLogicRunType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.MIRATOR_Batters", true);

                _DrawMethod = subassemblyLogicRunType.GetMethod("Draw");
                _GetLogicalNamesMethod = subassemblyLogicRunType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subassemblyLogicRunType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subassemblyLogicRunType.GetMethod("GetOutputParameters");

                // The parameterless constructor creates the single instance that all forwarding
                // calls use.
                _subassemblyProxy = Activator.CreateInstance(subassemblyLogicRunType);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to load proxy assembly!", ex);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information. With GenerateExecutable set to false,
            // the output is a DLL.
            var compileParam = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compileParam.GenerateExecutable = false;

            using (var csc = new CSharpCodeProvider())
            {
                var result = csc.CompileAssemblyFromSource(compileParam, new string[] { sourceCodes });
                if (result.Errors.HasErrors)
                {
                    // All compiler errors are joined with newlines onto the message, so the
                    // exception shows every error at once.
                    throw new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, result.Errors.Cast<CompilerError>()));
                }
            }
        }

        /// <summary>
        /// Each forwarding method invokes the cached method with no arguments and discards whatever
        /// it returns.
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
