/*
 * Keeps a list of sandboxes in step with what the driver reports, since the manager is itself a
 * List<Sandbox>. It raises events when boxes or their processes appear or disappear.
 * RefreshSandboxList adds and removes Sandbox objects, and each Sandbox calls the internal On
 * methods when its process list changes. The ini, sandbox root and Start.exe paths are public
 * fields that Sandbox reads for its operations.
 */
using System;
using System.Collections.Generic;

namespace SBAPINet {
    public class SandboxManager : List<Sandbox> {
        public String SandboxieIniPath = @"c:\windows\sandboxie.ini";
        public String SandboxRoot = @"c:\sandbox";
        public String SandboxieCommandPath = @"c:\Program Files\Sandboxie\Start.exe";

        public delegate void SandboxEvent(Sandbox sender);
        public delegate void SandboxProcessEvent(Sandbox parentSandbox, SandboxProcess process);
        public event SandboxEvent SandboxFound;
        public event SandboxEvent SandboxRemoved;
        public event SandboxProcessEvent ProcessStart;
        public event SandboxProcessEvent ProcessRemoved;
        public event SandboxProcessEvent ProcessFound;

        internal void OnProcessStart(Sandbox parentSandbox, SandboxProcess process) {
            if(ProcessStart != null) ProcessStart(parentSandbox, process);
        }

        internal void OnProcessFound(Sandbox parentSandbox, SandboxProcess process) {
            if(ProcessFound != null) ProcessFound(parentSandbox, process);
        }

        internal void OnProcessRemoved(Sandbox parentSandbox, SandboxProcess process) {
            if(ProcessRemoved != null) ProcessRemoved(parentSandbox, process);
        }

        public Boolean TerminateProcess(UInt32 processid) {
            return SandboxNative.TerminateProcess(processid);
        }

        /// <summary>
        /// Works like Sandbox.RefreshProcessList, except that boxes are matched by exact,
        /// case-sensitive name.
        /// </summary>
        public void RefreshSandboxList() {
            ForEach(p => p.Refreshed = false);

            var sandboxes = SandboxNative.EnumerateSandboxes();

            foreach(var s in sandboxes) {
                Sandbox sandbox = Find(_ => _.Name == s);

                if(sandbox == null) {
                    sandbox = new Sandbox(s, this);
                    Add(sandbox);

                    if(SandboxFound != null) SandboxFound(sandbox);
                }
                else sandbox.Refreshed = true;

            }

            var remlist = FindAll(s => !s.Refreshed);

            foreach(var sandbox in remlist) {
                Remove(sandbox);
                if(SandboxRemoved != null) SandboxRemoved(sandbox);
            }
        }

        /// <summary>
        /// Boxes are refreshed first, so process lists are scanned for new boxes and not for
        /// removed ones.
        /// </summary>
        public void RefreshAll() {
            RefreshSandboxList();
            ForEach(s => s.RefreshProcessList());
        }

        /// <summary>
        /// Compares lower-cased names and returns the first match or null.
        /// </summary>
        public Sandbox FindSandbox(String boxname) {
            return Find(s => s.Name.ToLower() == boxname.ToLower());
        }

        /// <summary>
        /// Searches boxes in list order over their cached process lists and returns the first
        /// match.
        /// </summary>
        public SandboxProcess FindProcess(int processid) {
            foreach(var box in this) {
                var p = box.FindProcessById(processid);
                if(p != null) return p;
            }
            return null;
        }
    }
}
