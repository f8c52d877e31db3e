/*
 * Holds one process found in a sandbox. It keeps the id and owning box, the image name, SID string
 * and session id read from the driver, and the matching System.Diagnostics.Process.
 */
using System;
using System.Diagnostics;

namespace SBAPINet {
    public class SandboxProcess {
        public readonly UInt32 ProcessId;
        public readonly Sandbox ParentSandbox;
        public Process ProcessData;

        internal String _imageName;
        internal String _sidString;
        internal UInt32 _sessionId;
        internal Boolean Refreshed;

        public String Imagename {
            get { return _imageName; }
        }

        public String SidString {
            get { return _sidString; }
        }

        public UInt32 SessionId {
            get { return _sessionId; }
        }

        /// <summary>
        /// Computed on each read as elapsed local time since the process started.
        /// </summary>
        public TimeSpan OpenTime {
            get { return DateTime.Now.Subtract(ProcessData.StartTime); }
        }


        /// <summary>
        /// Process.GetProcessById throws ArgumentException if no running process has this id, so
        /// construction throws if the process exits after enumeration.
        /// </summary>
        public SandboxProcess(Sandbox box, UInt32 pid)
        {
            ProcessId = pid;
            ParentSandbox = box;
            Refreshed = true;
            SandboxNative.GetProcessInfo(this);

            ProcessData = Process.GetProcessById((Int32)pid);
        }

        void ProcessData_Exited(object sender, System.EventArgs e)
        {
        }

        public Boolean Terminate()
        {
            return SandboxNative.TerminateProcess(ProcessId);
        }
    }
}
