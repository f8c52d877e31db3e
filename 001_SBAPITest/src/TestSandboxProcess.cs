using SBAPINet;
using NUnit.Framework;

namespace SBAPI_Test
{
    [TestFixture]
    public class TestSandboxProcess
    {
        /// <summary>
        /// This test has an empty body, so it always passes and checks nothing about
        /// SandboxProcess.
        /// </summary>
        [Test]
        public void LoadSandboxTestName()
        {
        }
    }
}
