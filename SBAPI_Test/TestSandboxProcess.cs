/*
 * One test starts calc.exe in DefaultBox with a fresh manager and checks what the returned process
 * object reports, then terminates it.
 */
using System;
using SBAPINet;
using NUnit.Framework;

namespace SBAPI_Test
{
    [TestFixture]
    public class TestSandboxProcess
    {
        private SandboxManager _manager;

        [SetUp]
        public void Setup()
        {
            _manager = TestManager.Create();
        }

        /// <summary>
        /// Starts a program in DefaultBox and checks what the host reports of the process.
        /// </summary>
        [Test]
        public void StartedProcessInformation()
        {
            _manager.RefreshSandboxList();
            Sandbox box = _manager.FindSandbox("DefaultBox");
            SandboxProcess p = box.Start("calc.exe", 3000, false, false, false);

            StringAssert.AreEqualIgnoringCase("calc.exe", p.Imagename);
            // AreSame demands the exact Sandbox instance the manager returned, not an equal copy.
            Assert.AreSame(box, p.ParentSandbox);
            // Windows security identifiers in string form begin with "S-1-".
            StringAssert.StartsWith("S-1-", p.SidString);
            Assert.AreNotEqual(0, p.SessionId, "Session id was not reported");
            Assert.GreaterOrEqual(p.OpenTime, TimeSpan.Zero);
            p.Terminate();
        }
    }
}
