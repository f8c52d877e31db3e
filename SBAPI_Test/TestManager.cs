using System;
using SBAPINet;

namespace SBAPI_Test
{
    /// <summary>
    /// The manager each test sets up: pointed at the configuration, the box folders and the Start
    /// command that the test run exports in SBIE_INI, SBIE_ROOT and SBIE_START.
    /// </summary>
    static class TestManager
    {
        public static SandboxManager Create()
        {
            SandboxManager manager = new SandboxManager();
            manager.SandboxieIniPath = Environment.GetEnvironmentVariable("SBIE_INI");
            manager.SandboxRoot = Environment.GetEnvironmentVariable("SBIE_ROOT");
            manager.SandboxieCommandPath = Environment.GetEnvironmentVariable("SBIE_START");
            return manager;
        }
    }
}
