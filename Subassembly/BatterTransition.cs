using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using System.Reflection;
using Microsoft.CSharp;

namespace Subassembly
{
    /// <summary>
    /// Static state is built once per AppDomain by the static constructor; all instances share one
    /// proxy object.
    /// </summary>
    class BatterTransition
    {
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;
        static BatterTransition()
        {
            // Locate template dll file and output dll path.
            string currentDLLDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The proxy DLL sits beside this assembly, while the template is read from the host
            // application's directory; the two locations can differ.
            string outputDLLPath = Path.Combine(currentDLLDirectory, "473773abe113431993703ee7f50d7eae_Proxy.dll");
            string applicationDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            string templateSourcePath = Path.Combine(applicationDirectory, "ProxyDllTemplate.tpl");

            // No need to rebuild the proxy dll file if the dll file is built later than proxy DLL template file.
            bool isNeedToRebuild = false;

            // Rebuild the proxy DLL if not exist.
            if (!System.IO.File.Exists(outputDLLPath))
            {
                // A missing DLL always rebuilds, even without a template, in which case
                // ReadAllText throws from the static constructor.
                isNeedToRebuild = true;
            }
            else
            {
                if (System.IO.File.Exists(templateSourcePath))
                {
                    DateTime dllModifiedTime = File.GetLastWriteTime(outputDLLPath);
                    DateTime templateModifiedTime = File.GetLastWriteTime(templateSourcePath);

                    // Only a template newer than the built DLL forces a rebuild; equal timestamps
                    // keep the existing DLL.
                    if (dllModifiedTime < templateModifiedTime)
                    {
                        isNeedToRebuild = true;
                    }
                }
            }

            if (isNeedToRebuild)
            {
                // Get template source.
                string newSource = System.IO.File.ReadAllText(templateSourcePath);

                // Replace class name.
                newSource = newSource.Replace("%SubassemblyClassName_Proxy%", "BatterTransition");

                // Replace file name.
                newSource = newSource.Replace("%XamlFileName_Proxy%", "473773abe113431993703ee7f50d7eae");

                // Replace version.
                newSource = newSource.Replace("%Version_Proxy%", "10.4.524.0");

                // Replace all referenced assemblies for current assembly
                string[] referencedAssemblies = null;
                string winformDllFile = "System.Windows.Forms.dll";
                string csharpDllFile = "Microsoft.CSharp.dll";
                string systemDllFile = "System.dll";

                // These are the only references the template source can use when compiled.
                referencedAssemblies = new string[] { winformDllFile, csharpDllFile, systemDllFile };

                // Delete existing DLL file and re-create it.
                if (System.IO.File.Exists(outputDLLPath))
                    System.IO.File.Delete(outputDLLPath);

                // Build DLL file.
                CompileCodes(newSource, referencedAssemblies, outputDLLPath);
            }

            // Initialize methods.
            InitializeMethods(outputDLLPath);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any failure here, including a missing type (GetType is told to throw), is thrown on
            // with its cause from the static constructor.
            try
            {
                // Load assembly
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // Get type
                Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.BatterTransition", true);
                // Get method
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");
                // New instance.
                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to load proxy assembly!", ex);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information; the output path must already be free,
            // which the constructor ensures by deleting any old DLL first.
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            using (CSharpCodeProvider csharpProvider = new CSharpCodeProvider())
            {
                CompilerResults results = csharpProvider.CompileAssemblyFromSource(parameters, sourceCodes);

                if (results.Errors.HasErrors)
                {
                    // Thrown from the static constructor, so it reaches callers as a
                    // TypeInitializationException and the type stays unusable for the rest of the
                    // AppDomain.
                    throw new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
                }
            }
        }

        /// <summary>
        /// Invoke dynamic method.
        /// </summary>
        public void Draw()
        {
            // Takes no arguments, so the proxy's Draw must be parameterless; exceptions from it
            // arrive wrapped in TargetInvocationException.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Invoke dynamic method.
        /// </summary>
        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Invoke dynamic method.
        /// </summary>
        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Invoke dynamic method.
        /// </summary>
        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
