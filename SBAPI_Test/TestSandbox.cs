using SBAPINet;
using NUnit.Framework;
using System;
using System.IO;

namespace SBAPI_Test
{
    [TestFixture]
    public class TestSandbox
    {
        private Sandbox _box;
        private SandboxManager _manager;

        /// <summary>
        /// Set up test components. SetUp is run once per test. 
        /// </summary>
        [SetUp]
        public void Setup()
        {
            // SetUp runs before every test, so each test gets a fresh manager and box.
            _manager = TestManager.Create();
            _manager.RefreshSandboxList();
            _box = new Sandbox("DefaultBox", _manager);
        }

        /// <summary>
        /// test to make sure the sandbox is created with the name that was set in the Setup() method.
        /// </summary>
        [Test]
        public void LoadSandboxTestName()
        {
            Assert.AreEqual("DefaultBox", _box.Name);
        }

        /// <summary>
        /// Tests to make sure the paths to the sandbox directory, the registry key, and the IPC path are correct.
        /// </summary>
        [Test]
        public void LoadSandboxTestPaths()
        {
            // These paths are the ones DefaultBox's own section gives in the sample Sandboxie.ini.
            StringAssert.AreEqualIgnoringCase("\\Device\\HarddiskVolume3\\Sandbox\\Jdoe\\User1", _box.FilePath);

            StringAssert.AreEqualIgnoringCase("\\REGISTRY\\USER\\Sandbox_Jdoe_User1", _box.KeyPath);

            StringAssert.AreEqualIgnoringCase("\\Sandbox\\Jdoe\\User1\\Session_1", _box.IpcPath);

            // Mail has no paths of its own, so they are the global ones with its name in them.
            Sandbox mail = new Sandbox("Mail", _manager);
            Assert.AreEqual("\\Sandbox\\" + Environment.UserName + "\\Mail\\Session_1", mail.IpcPath);
        }

        /// <summary>
        /// Starts new process inside the sandbox. 
        /// </summary>
        [Test]
        public void StartProcessTest()
        {
            SandboxProcess p1 = _box.Start("iexplore.exe", 3000, false, false, false);
            StringAssert.AreEqualIgnoringCase("iexplore.exe", p1.Imagename);
        }

        /// <summary>
        /// Copies the DefaultBox and returns the copy
        /// </summary>
        /// <returns> returns a copy of the sandbox </returns>
        private Sandbox CopySandbox()
        {
            _manager.RefreshSandboxList();
            // get the original box to be copied
            Sandbox box = _manager.FindSandbox("DefaultBox");
            Assert.IsNotNull(box, "No default box set up");
            // Creates a sandbox copy, returns a ref
            Sandbox copy = box.CopySandbox("BoxCopy");
            // refreshes the manager to include the new BoxCopy
            _manager.RefreshSandboxList();
            // get the BoxCopy 
            Sandbox check = _manager.FindSandbox("BoxCopy");
            // Compares the copy against the one the manager finds after refreshing, proving the
            // copy exists on disk and not only in memory.
            Assert.AreEqual(check.Name, copy.Name, "Sandbox copy failed");
            return copy;
        }

        [Test]
        public void CopySandboxSuccess()
        {
            Sandbox copy = CopySandbox();
            // delete the copy
            copy.DeleteSandbox();
        }

        /// <summary>
        /// Copies legit box into one who's owner directory doesn't exist, throws a DirectoryNotFoundException.
        /// </summary>
        [Test]
        public void CopySandbox_DirectoryNotExist()
        {
            _manager.RefreshSandboxList();
            Sandbox box = _manager.FindSandbox("DefaultBox");
            Assert.IsNotNull(box, "No default box set up");

            try
            {
                box.CopySandbox("NotFoundUser", "BoxCopy");
            }
            catch (DirectoryNotFoundException e)
            {
                Assert.Pass();
            }
            catch (Exception e)
            {
                Assert.Fail("Unexpected Exception: " + e.Message);
            }
            Assert.Fail("No DirectoryNotFoundException was thrown");
        }


        #region Delete

        /// <summary>
        /// Tests to make sure the deletion is successful
        /// </summary>
        [Test]
        public void DeleteSandbox_Success()
        {
            Sandbox copy = CopySandbox();

            copy.DeleteSandbox();
            _manager.RefreshSandboxList();
            //try finding the deleted box
            Sandbox check = _manager.FindSandbox("BoxCopy");
            Assert.IsNull(check, "Sandbox was not deleted");
        }

        /// <summary>
        /// Tests to make sure a DirectoryNotFoundException is thrown for bad ownerProfile
        /// </summary>
        [Test]
        public void DeleteSandbox_DirectoryNotExist()
        {
            try
            {
                // Runs on the DefaultBox from SetUp; only an owner profile that does not exist is
                // expected to keep it from being deleted.
                _box.DeleteSandbox("NotFoundUser");
            }
            catch (DirectoryNotFoundException e)
            {
                Assert.Pass();
            }
            catch (Exception e)
            {
                Assert.Fail("Unexpected Exception: " + e.Message);
            }
            Assert.Fail("No DirectoryNotFoundException was thrown");
        }
        #endregion

        #region Terminate All

        /// <summary>
        /// Terminates all processes that are currently running. 
        /// </summary>
        [Test]
        public void TerminateAll()
        {
            // Two processes are started so at least one remains to be counted even if one exits on
            // its own.
            _box.Start("calc.exe", 3000, false, false, false);
            _box.Start("calc.exe", 3000, false, false, false);
            _box.RefreshProcessList();
            int beginning = _box.ProcessList.Count;
            _box.TerminateAllProcesses();
            _box.RefreshProcessList();
            int ending = _box.ProcessList.Count;
            // Checks only that the count dropped, not that it reached zero.
            Assert.Less(ending, beginning, "ending is not less");
        }
        #endregion
    }
}
