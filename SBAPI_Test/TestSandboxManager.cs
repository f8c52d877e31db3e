/*
 * NUnit tests that drive a SandboxManager through its box list, its process lookups and its
 * events. Setup gives every test a new manager, whose list stays empty until RefreshSandboxList is
 * called, so most tests refresh first and then look up DefaultBox by name. Event tests attach a
 * lambda that stores the reported argument in a local variable. They then copy, delete, start or
 * terminate something and assert that the local was set. Tests that start calc.exe end it
 * themselves or through the manager so no process stays in the box.
 */
using System;
using SBAPINet;
using NUnit.Framework;
using System.Threading;

namespace SBAPI_Test
{
    [TestFixture]
    public class TestSandboxManager
    {
        private SandboxManager _mgr;

        /// <summary>
        /// SetUp runs before every test, so each test gets its own manager and event handlers.
        /// </summary>
        [SetUp]
        public void Setup()
        {
            _mgr = TestManager.Create();
        }

        /// <summary>
        /// test to make sure the number of sandboxes found is correct
        /// </summary>
        [Test]
        public void GetSandboxList()
        {
            // The manager from Setup has not read the configuration yet, so any boxes found here
            // would mean state leaked from another test.
            Assert.AreEqual(0, _mgr.Count, "Not starting empty");
            _mgr.RefreshSandboxList();
            // Expects the three sandboxes of the sample configuration.
            Assert.AreEqual(3, _mgr.Count, "Count is off, but this may not be a big deal");
        }
        [Test]
        public void SandboxFoundEvent()
        {
            // Built only to supply the name for the lookup below; the check searches the manager's
            // own list rather than comparing this object.
            Sandbox expected = new Sandbox("DefaultBox", _mgr);
            Sandbox actual = null;

            // The handler keeps only the last box reported, so the test proves that some box was
            // found, not which one.
            _mgr.SandboxFound += (Sandbox sandbox) =>
            {
                actual = sandbox;
            };

            _mgr.RefreshSandboxList();

            Assert.IsNotNull(_mgr.Find((s) => s.Name == expected.Name), "DefaultBox is not in the list");
            Assert.IsNotNull(actual, "Sandbox event reply is null");
        }

        [Test]
        public void SandboxRemovedEvent()
        {
            // Going to copy sandbox then delete it. 
            _mgr.RefreshSandboxList();
            Sandbox box;
            Sandbox copy;

            box = _mgr.FindSandbox("DefaultBox");
            Assert.IsNotNull(box, "No default box set up");
            copy = box.CopySandbox("BoxCopy");
            // Refreshing before the handler is attached puts BoxCopy into the manager's list, so
            // the refresh after deletion has a listed box that can be reported as removed.
            _mgr.RefreshSandboxList();

            Sandbox actual = null;
            _mgr.SandboxRemoved += (Sandbox sandbox) =>
            {
                actual = sandbox;
            };

            copy.DeleteSandbox();

            _mgr.RefreshSandboxList();

            Assert.IsNotNull(actual, "Sandbox event reply is null");
        }

        [Test]
        public void ProcessStartEvent()
        {
            object actual = null;
            _mgr.RefreshSandboxList();
            Sandbox box = _mgr.FindSandbox("DefaultBox");
            // No refresh follows Start before the assertion, so this event has to be raised during
            // Start itself.
            _mgr.ProcessStart += (Sandbox sandbox, SandboxProcess process) =>
            {
                actual = process;
            };

            SandboxProcess p = box.Start("calc.exe", 3000, false, false, false);

            Assert.IsNotNull(actual, "Process start event was not caught");
            
            p.Terminate();
        }

        [Test]
        public void ProcessFoundEvent()
        {
            object actual = null;
            _mgr.RefreshSandboxList();
            Sandbox box = _mgr.FindSandbox("DefaultBox");
            _mgr.ProcessFound += (Sandbox sandbox, SandboxProcess process) =>
            {
                actual = process;
            };

            // Started through another Sandbox object of the same box, as by another caller, so the
            // manager's box learns of it only when its process list is refreshed.
            SandboxProcess p = new Sandbox(box.Name, _mgr).Start("calc.exe", 3000, false, false, false);
            // Only this refresh lets the manager's box see the process started through the other
            // Sandbox object, which is what raises ProcessFound.
            box.RefreshProcessList();

            Assert.IsNotNull(actual, "Process found event was not caught");

            p.Terminate();
        }

        [Test]
        public void ProcessRemovedEvent()
        {
            object actual = null;
            _mgr.RefreshSandboxList();
            Sandbox box = _mgr.FindSandbox("DefaultBox");
            SandboxProcess p = box.Start("calc.exe", 3000, false, false, false);
            box.RefreshProcessList();
            // Attached after the refresh above, so the start of the process is already absorbed
            // and only its later disappearance can set actual.
            _mgr.ProcessRemoved += (Sandbox sandbox, SandboxProcess process) =>
            {
                actual = process;
            };

            p.Terminate();
            // The two second pause gives the terminated process time to exit before the list is
            // rebuilt; refreshing at once could still list it.
            Thread.Sleep(2000);
            box.RefreshProcessList();

            Assert.IsNotNull(actual, "Process removed event was not caught");
        }

        [Test]
        public void TerminateProcess()
        {
            _mgr.RefreshSandboxList();
            Sandbox box = _mgr.FindSandbox("DefaultBox");
            SandboxProcess p = box.Start("calc.exe", 3000, false, false, false);
            // Terminates by id through the manager instead of through p, so the manager must
            // resolve the id itself.
            bool result = _mgr.TerminateProcess(p.ProcessId);
            Assert.IsTrue(result, "TerminateProcess result was false");
            Thread.Sleep(2000);
            box.RefreshProcessList();
            SandboxProcess process = box.FindProcessById((int)p.ProcessId);
            Assert.IsNull(process, "Process still in list");

        }

        [Test]
        public void RefreshAll()
        {
            _mgr.RefreshSandboxList();
            Sandbox box = _mgr.FindSandbox("DefaultBox");
            // Taken before Start, so a changed count after RefreshAll shows that refreshing all
            // boxes also rebuilt this box's process list.
            int count = box.ProcessList.Count;
            SandboxProcess p1 = box.Start("calc.exe", 3000, false, false, false);

            _mgr.RefreshAll();
            
            Assert.AreNotEqual(count, box.ProcessList.Count, "Process list count are equal");
            p1.Terminate();
        }

        [Test]
        public void FindProcessById()
        {
            _mgr.RefreshSandboxList();
            Sandbox box = _mgr.FindSandbox("DefaultBox");
            SandboxProcess p1 = box.Start("calc.exe", 3000, false, false, false);
            box.RefreshProcessList();

            // Searches across the manager's boxes by id; AreEqual passes if it returns the same
            // object as p1 or one that Equals considers equal.
            SandboxProcess expected = _mgr.FindProcess((int)p1.ProcessId);
            Assert.AreEqual(p1, expected, "Processes are not equal");
            p1.Terminate();
        }
    }
}
