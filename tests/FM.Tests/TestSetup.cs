using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The app's main thread, Application.Current and the service client are one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FM.Tests
{
    static class TestSetup
    {
        /// <summary>The tests keep the app's data (login, caches, outbox) in a folder of their own, never in a user's.</summary>
        [ModuleInitializer]
        internal static void UseOwnDataFolder()
        {
            Environment.SetEnvironmentVariable("FM_DATA", Path.Combine(Path.GetTempPath(), "fm-tests-" + Environment.ProcessId));
        }
    }
}
