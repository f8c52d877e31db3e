/*
 * Represents one named sandbox and the processes running in it. It calls SandboxNative for paths,
 * process lists and termination, and reports process changes to the owning manager's events. The
 * constructor fills the file, key and IPC paths at once. Start and RefreshProcessList both compare
 * process id lists from SandboxNative.EnumerateProcesses and add to the shared ProcessList.
 * CopySandbox and DeleteSandbox edit the ini text, copy or delete the box folder through the
 * shell, then reload the driver's configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using ShellLib;

namespace SBAPINet {
    public class Sandbox {
        internal String _name;
        internal String _filePath;
        internal String _keyPath;
        internal String _ipcPath;
        /// <summary>
        /// SandboxManager.RefreshSandboxList clears this on every box, sets it again for each box
        /// still reported, and removes the boxes left false.
        /// </summary>
        internal Boolean Refreshed;

        readonly SandboxManager _manager;
        /// <summary>
        /// The getter returns this same list, so callers can change it directly.
        /// </summary>
        readonly List<SandboxProcess> _processList = new List<SandboxProcess>();

        public String Name {
            get { return _name; }
        }

        public String FilePath {
            get { return _filePath; }
        }

        public String KeyPath {
            get { return _keyPath; }
        }

        public String IpcPath {
            get { return _ipcPath; }
        }

        public SandboxManager Manager {
            get { return _manager; }
        }

        public List<SandboxProcess> ProcessList {
            get { return _processList; }
        }

        public Sandbox(String boxname, SandboxManager manager)
        {
            _name = boxname;
            _manager = manager;
            Refreshed = true;
            // Paths are fetched here, so constructing a Sandbox calls into SbieDll.dll and needs
            // _name set first.
            SandboxNative.QueryPaths(this);
        }

        /// <summary>
        /// Returns the new process found after waiting sleepTicks milliseconds, or null. Ids seen
        /// before the launch are compared with those after. The first new id whose image name
        /// equals application, with both lower-cased, is added, announced through OnProcessStart
        /// and returned. For example, with nosbiectrl set, a box named Test and application
        /// notepad.exe, the arguments are " /nosbiectrl /box:Test "notepad.exe"".
        /// </summary>
        public SandboxProcess Start(String application, Int32 sleepTicks = 3000, Boolean nosbiectrl = false, Boolean startcom = false, Boolean silent = false) {
            var originals = SandboxNative.EnumerateProcesses(Name, true, -1); // fill initial list for later comparison
            var sb = new StringBuilder();
            if (nosbiectrl) sb.Append(" /nosbiectrl ");
            if (startcom) sb.Append(" /startcom ");
            if (silent) sb.Append(" /silent ");
            // The application is quoted, so a path with spaces reaches Start.exe as one argument.
            sb.AppendFormat("/box:{0} \"{1}\"", Name, application);
            // The launched command is not waited on, so only the fixed sleep below separates the
            // launch from the second enumeration.
            Process.Start(Manager.SandboxieCommandPath, sb.ToString())?.Dispose();
            Thread.Sleep(sleepTicks);

            var result = SandboxNative.EnumerateProcesses(Name, true, -1);

            foreach (var r in result)
            {
                if (originals.IndexOf(r) == -1)
                {
                    var p = new SandboxProcess(this, r);

                    if (p.Imagename.ToLower() != application.ToLower())
                    {
                        continue;
                    }

                    ProcessList.Add(p);
                    Manager.OnProcessStart(this, p);
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// Every known process is marked stale. Each id still enumerated either re-marks its entry
        /// or creates one and raises ProcessFound. Entries left stale are removed and reported
        /// through OnProcessRemoved. They are gathered into a separate list first, so ProcessList
        /// can be changed while looping.
        /// </summary>
        public void RefreshProcessList() {
            ProcessList.ForEach(p => p.Refreshed = false);

            var allprocs = SandboxNative.EnumerateProcesses(Name, true, -1);

            foreach(var p in allprocs) {
                SandboxProcess sp = ProcessList.Find(a => a.ProcessId == p);

                if(sp == null) {
                    sp = new SandboxProcess(this, p);

                    ProcessList.Add(sp);
                    Manager.OnProcessFound(this, sp);
                }
                else sp.Refreshed = true;
            }

            var remlist = ProcessList.FindAll(a => !a.Refreshed);

            foreach(var rem in remlist) {
                ProcessList.Remove(rem);
                Manager.OnProcessRemoved(this, rem);
            }
        }

        /// <summary>
        /// Searches only the cached list, as left by the last Start or RefreshProcessList.
        /// </summary>
        public SandboxProcess FindProcessById(int pid) {
            return ProcessList.Find(p => p.ProcessId == pid);
        }

        /// <summary>
        /// ProcessList keeps the killed entries until the next RefreshProcessList.
        /// </summary>
        public void TerminateAllProcesses() {
            SandboxNative.TerminateAllProcesses(Name);
        }

        public Sandbox CopySandbox(String newboxname) {
            return CopySandbox(Environment.UserName, newboxname);
        }

        public Sandbox CopySandbox(String username, String newboxname) {
            var sourcepath = System.IO.Path.Combine(Manager.SandboxRoot, String.Format(@"{0}\{1}\", username, Name));
            var targetpath = System.IO.Path.Combine(Manager.SandboxRoot, String.Format(@"{0}\{1}\", username, newboxname));

            if (!System.IO.Directory.Exists(sourcepath)) {
                throw new System.IO.DirectoryNotFoundException("Source directory must exist: " + sourcepath);
            }

            var inibits = System.IO.File.ReadAllBytes(Manager.SandboxieIniPath);
            var inicontents = System.Text.Encoding.Unicode.GetString(inibits);

            // Name is inserted into the pattern unescaped. The section is taken as the header, one
            // blank line, then every non-empty line up to the next blank one; if there is no match,
            // Value is empty and only blank lines are appended.
            var match = System.Text.RegularExpressions.Regex.Match(inicontents, @"\[" + Name + @"\]\r\n\r\n(.+\r\n)+");
            var section = match.Value.Replace("[" + Name + "]", "[" + newboxname + "]");
            inicontents = inicontents + Environment.NewLine + Environment.NewLine + section;

            inibits = System.Text.Encoding.Unicode.GetBytes(inicontents);
            System.IO.File.WriteAllBytes(Manager.SandboxieIniPath, inibits);

            ShellCopy(sourcepath, targetpath);
            SandboxNative.ReloadConfiguration(-1);
            return new Sandbox(newboxname, Manager);
        }

        static void ShellCopy(String source, String target)
        {
            ShellFileOperation fo = new ShellFileOperation();
            fo.Operation = ShellFileOperation.FileOperations.FO_COPY;
            fo.SourceFiles = new String[] { source };
            fo.DestFiles = new String[] { target };
            fo.OperationFlags = ShellFileOperation.ShellFileOperationFlags.FOF_NOERRORUI;
            fo.DoOperation();
        }

        public void DeleteSandbox() {
            DeleteSandbox(Environment.UserName);
        }

        /// <summary>
        /// The same folder rule applies as in CopySandbox. This object stays in the manager's list
        /// until RefreshSandboxList no longer finds the box.
        /// </summary>
        public void DeleteSandbox(String username) {
            var sourcepath = System.IO.Path.Combine(Manager.SandboxRoot, String.Format(@"{0}\{1}", username, Name));

            if (!System.IO.Directory.Exists(sourcepath)) {
                throw new System.IO.DirectoryNotFoundException("Source directory must exist: " + sourcepath);
            }

            var inibits = System.IO.File.ReadAllBytes(Manager.SandboxieIniPath);
            var inicontents = System.Text.Encoding.Unicode.GetString(inibits);

            // Removes the section using the same pattern CopySandbox uses to find it.
            inicontents = System.Text.RegularExpressions.Regex.Replace(inicontents, @"\[" + Name + @"\]\r\n\r\n(.+\r\n)+", "");

            inibits = System.Text.Encoding.Unicode.GetBytes(inicontents);
            System.IO.File.WriteAllBytes(Manager.SandboxieIniPath, inibits);

            ShellDelete(sourcepath);
            SandboxNative.ReloadConfiguration(-1);
        }

        static void ShellDelete(String target)
        {
            ShellFileOperation fo = new ShellFileOperation();
            fo.Operation = ShellFileOperation.FileOperations.FO_DELETE;
            fo.SourceFiles = new String[] { target };
            // No error or confirmation dialog is shown, so the folder is deleted without a prompt.
            fo.OperationFlags = ShellFileOperation.ShellFileOperationFlags.FOF_NOERRORUI | ShellFileOperation.ShellFileOperationFlags.FOF_NOCONFIRMATION;
            fo.DoOperation();
        }
    }
}
