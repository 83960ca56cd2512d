using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.EvbeNor.Tests
{
    /// <summary>The stand-ins' world (stubs/world.json) loaded anew for a test, with its own configs directory.</summary>
    public static class World
    {
        public static string WorldPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "world.json");

        public static string NewConfigsDirectory() => Path.Combine(Path.GetTempPath(), "evbenor-tests", Guid.NewGuid().ToString("N"));

        public static Stubs.Front.Front LoadFront(string configsDirectory = null) =>
            Stubs.Front.Front.Load(WorldPath, configsDirectory ?? NewConfigsDirectory());
    }
}
