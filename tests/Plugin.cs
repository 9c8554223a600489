/*
 * A module initializer hooks the default load context before any test runs, so any request for the
 * BrireRa assembly loads it from the host's GameData folder.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrireRa.Tests
{
    internal static class Plugin
    {
        /// <summary>The plug-in resolves from GameData/BrireRa/Plugins, beside its shaders and settings.</summary>
        [ModuleInitializer]
        internal static void Resolve()
        {
            AssemblyLoadContext.Default.Resolving += (context, name) => name.Name == "BrireRa"
                ? Example.Host.LoadPlugin(Example.Host.GameData()) : null;
        }
    }
}
