using SBAPINet;
using NUnit.Framework;

namespace SBAPI_Test
{
    [TestFixture]
    public class TestSandboxNative
    {
        private delegate void HookFunction();

        private SandboxManager _manager;

        [SetUp]
        public void Setup()
        {
            _manager = TestManager.Create();
        }

        /// <summary>
        /// Reads the second value of a setting of DefaultBox, a setting of Mail, and one that is not
        /// there.
        /// </summary>
        [Test]
        public void QueryConfiguration()
        {
            SandboxNative native = new SandboxNative();
            Assert.AreEqual("%Desktop%", native.QueryConfiguration("DefaultBox", "RecoverFolder", 1));
            Assert.AreEqual("%Personal%", native.QueryConfiguration("Mail", "ClosedFilePath"));
            Assert.AreEqual("", native.QueryConfiguration("DefaultBox", "NoSuchSetting"));
        }

        /// <summary>
        /// Writes the paths of the box that holds a process into another box's Sandbox object.
        /// </summary>
        [Test]
        public void QueryProcessPaths()
        {
            _manager.RefreshSandboxList();
            Sandbox box = _manager.FindSandbox("DefaultBox");
            Sandbox other = _manager.Find(s => s.Name != "DefaultBox");
            SandboxProcess p = box.Start("calc.exe", 3000, false, false, false);

            SandboxNative.QueryPaths(p.ProcessId, other);

            Assert.AreEqual(box.FilePath, other.FilePath);
            Assert.AreEqual(box.KeyPath, other.KeyPath);
            Assert.AreEqual(box.IpcPath, other.IpcPath);
            p.Terminate();
        }

        /// <summary>
        /// Hands a hook's name and two delegates to the host.
        /// </summary>
        [Test]
        public void SetHook()
        {
            HookFunction source = () => { };
            HookFunction detour = () => { };
            new SandboxNative().SetHook("TestHook", source, detour);
        }
    }
}
