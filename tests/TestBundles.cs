/*
 * Builds throwaway plugin layouts for runtime tests: NewBase makes a unique temporary base with an
 * empty Plugins folder, Lay writes one bundle's Manifest.xml under it, and Start runs a
 * BundleRuntime over that base. Compile produces extra assemblies that a manifest can point at.
 * The assembly attribute turns off xunit's parallel test runs for the whole test assembly, so
 * tests that start runtimes or hosts run one at a time.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using RenviNor.OSGi;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RenviNor.Tests
{
    /// <summary>
    /// Lays out bundle folders for a runtime under a new temporary base directory.
    /// </summary>
    public static class TestBundles
    {
        public static string NewBase()
        {
            // The GUID in "N" format (32 hex digits, no dashes) makes each base unique, so tests
            // never share plugin folders.
            string folder = Path.Combine(Path.GetTempPath(), "renvinor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Plugins"));
            return folder;
        }

        /// <summary>
        /// Writes Plugins/&lt;folder&gt;/Manifest.xml; the bundle's assembly is the test assembly
        /// unless assemblies are given.
        /// </summary>
        public static string Lay(string baseDir, string symbolicName, string content = "", Type activator = null,
            string version = "1.0.0.0", string folder = null, params string[] assemblies)
        {
            // The folder defaults to the symbolic name; passing folder lets the directory name
            // differ from the name written into the manifest.
            string bundleDir = Path.Combine(baseDir, "Plugins", folder ?? symbolicName);
            Directory.CreateDirectory(bundleDir);
            if (assemblies.Length == 0)
            {
                assemblies = new[] { typeof(TestBundles).Assembly.Location };
            }
            // Each path becomes one Assembly element, so two paths give two elements inside
            // Runtime.
            string runtime = string.Concat(Array.ConvertAll(assemblies, a => "<Assembly Path=\"" + a + "\" />"));
            // content is raw XML placed after Runtime, for example an Extension element; the
            // Activator element is left out entirely when no type is given.
            File.WriteAllText(Path.Combine(bundleDir, "Manifest.xml"), string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Bundle SymbolicName=\"{0}\" Name=\"{0} bundle\" Version=\"{1}\">{2}<Runtime>{3}</Runtime>{4}</Bundle>",
                symbolicName, version, activator == null ? "" : "<Activator Type=\"" + activator.FullName + "\" />", runtime, content));
            return bundleDir;
        }

        public static BundleRuntime Start(string baseDir)
        {
            var runtime = new BundleRuntime(baseDir);
            runtime.Start();
            return runtime;
        }

        /// <summary>
        /// Compiles C# source into an assembly file.
        /// </summary>
        public static string Compile(string path, string source, params string[] references)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var parameters = new CompilerParameters(references) { OutputAssembly = path };
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            if (results.Errors.HasErrors)
            {
                // Only the first compiler error is reported.
                throw new Exception(results.Errors[0].ToString());
            }
            return path;
        }
    }
}
