/*
 * Calls the exports of SbieDll.dll through P/Invoke and converts between .NET strings and
 * NUL-terminated UTF-16 byte buffers. Outgoing strings are encoded with Encoding.Unicode plus a
 * trailing NUL, and returned buffers are decoded by ConvertFromWChar. Sandbox and SandboxProcess
 * call its static methods to enumerate boxes and processes, read paths and process details, kill
 * processes and reload the configuration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace SBAPINet {
    public class SandboxNative {
        [DllImport("SbieDll.dll")]
        internal static extern Int32 SbieApi_EnumBoxes(Int32 index, Byte[] boxname);

        [DllImport("SbieDll.dll")]
        private static extern Int32 SbieApi_QueryBoxPath(Byte[] boxname,
                                                    Byte[] filepath,
                                                    Byte[] keypath,
                                                    Byte[] ipcpath,
                                                    ref UInt64 filepathlen,
                                                    ref UInt64 keypathlen,
                                                    ref UInt64 ipcpathlen);

        [DllImport("SbieDll.dll")]
        private static extern Int32 SbieApi_QueryProcessPath(UInt32 processid,
                                                             Byte[] filepath,
                                                             Byte[] keypath,
                                                             Byte[] ipcpath,
                                                             ref UInt64 filepathlen,
                                                             ref UInt64 keypathlen,
                                                             ref UInt64 ipcpathlen);

        [DllImport("SbieDll.dll")]
        private static extern Int32 SbieApi_EnumProcessEx(Byte[] boxname,
                                                          Boolean allsessions,
                                                          Int32 whichsession,
                                                          [MarshalAs(UnmanagedType.LPArray)] UInt32[] boxedpids);

        [DllImport("SbieDll.dll")]
        private static extern Int32 SbieApi_QueryProcess(UInt32 processid,
                                                 Byte[] boxname,
                                                 Byte[] imagename,
                                                 Byte[] sidstring,
                                                 ref UInt32 sessionid);

        [DllImport("SbieDll.dll")]
        private static extern Boolean SbieDll_KillOne(UInt64 processid);

        [DllImport("SbieDll.dll")]
        private static extern Boolean SbieDll_KillAll(Int32 sessionid, Byte[] boxname);

        [DllImport("SbieDll.dll")]
        private static extern Int32 SbieApi_QueryConf(Byte[] sectionname, Byte[] settingname, UInt32 settingindex, Byte[] value, UInt32 valuelen);

        [DllImport("SbieDll.dll")]
        private static extern UInt32 SbieApi_ReloadConf(UInt32 sessionid);

        /// <summary>
        /// Decodes UTF-16 and cuts at the first NUL. The buffer must contain one: with none,
        /// IndexOf gives -1 and Remove(-1) throws.
        /// </summary>
        private static String ConvertFromWChar(Byte[] incoming) {
            var s = Encoding.Unicode.GetString(incoming);
            return s.Remove(s.IndexOf("\0"));
        }

        /// <summary>
        /// The index starts at -1, and each call returns the next index, which is fed back in. A
        /// return of -1 ends the loop. Each name goes into a fresh 34-byte buffer, which holds 17
        /// UTF-16 characters including the terminator.
        /// </summary>
        public static List<String> EnumerateSandboxes()
        {
            List<String> result = new List<String>();
            Int32 i = -1;

            while(true) {
                var boxname = new Byte[34];
                i = SbieApi_EnumBoxes(i, boxname);
                if(i == -1) break;

                result.Add(ConvertFromWChar(boxname));
            }
            return result;
        }

        /// <summary>
        /// Makes two calls. The first passes null buffers so that only the three lengths are
        /// filled. The second passes byte arrays of exactly those lengths to receive the paths.
        /// </summary>
        public static void QueryPaths(Sandbox box)
        {
            UInt64 filepathlen = 0;
            UInt64 keypathlen = 0;
            UInt64 ipcpathlen = 0;

            var boxname = Encoding.Unicode.GetBytes(box.Name + "\0");
            SandboxNative.SbieApi_QueryBoxPath(boxname, null, null, null, ref filepathlen, ref keypathlen, ref ipcpathlen);

            var filepath = new Byte[filepathlen];
            var keypath = new Byte[keypathlen];
            var ipcpath = new Byte[ipcpathlen];

            SandboxNative.SbieApi_QueryBoxPath(boxname, filepath, keypath, ipcpath, ref filepathlen, ref keypathlen, ref ipcpathlen);

            box._filePath = ConvertFromWChar(filepath);
            box._keyPath = ConvertFromWChar(keypath);
            box._ipcPath = ConvertFromWChar(ipcpath);
        }

        /// <summary>
        /// Uses the same two-call pattern for a process id, but the results overwrite the paths
        /// stored on the given box.
        /// </summary>
        public static void QueryPaths(UInt32 processid, Sandbox box)
        {
            UInt64 filepathlen = 0;
            UInt64 keypathlen = 0;
            UInt64 ipcpathlen = 0;

            SandboxNative.SbieApi_QueryProcessPath(processid, null, null, null, ref filepathlen, ref keypathlen, ref ipcpathlen);

            var filepath = new Byte[filepathlen];
            var keypath = new Byte[keypathlen];
            var ipcpath = new Byte[ipcpathlen];

            SandboxNative.SbieApi_QueryProcessPath(processid, filepath, keypath, ipcpath, ref filepathlen, ref keypathlen, ref ipcpathlen);

            box._filePath = ConvertFromWChar(filepath);
            box._keyPath = ConvertFromWChar(keypath);
            box._ipcPath = ConvertFromWChar(ipcpath);
        }

        public static List<UInt32> EnumerateProcesses(String boxname, Boolean allsessions, Int32 whichsession)
        {
            // Holds 512 entries, and the first of them is the count.
            UInt32[] processlist = new UInt32[512];
            var utf16name = Encoding.Unicode.GetBytes(boxname + "\0");
            SandboxNative.SbieApi_EnumProcessEx(utf16name, allsessions, whichsession, processlist);

            List<UInt32> res = new List<uint>();

            // With processlist[0] = 3, entries 1 to 3 are read, and any zero id among them is
            // skipped.
            for(UInt64 i = 1; i <= processlist[0]; i++)
                if(processlist[i] != 0)
                    res.Add(processlist[i]);

            return res;
        }

        public static SandboxProcess GetProcessInfo(SandboxProcess proc)
        {
            // boxname is 34 bytes, as in EnumerateSandboxes. imagename and sidstring are 96 bytes
            // each, or 48 UTF-16 characters.
            Byte[] boxname = new Byte[34];
            Byte[] imagename = new Byte[48*2];
            Byte[] sidstring = new Byte[48*2];
            // Passed by reference, so the host writes the process's session id back into sid.
            UInt32 sid = 0;
            SandboxNative.SbieApi_QueryProcess(proc.ProcessId, boxname, imagename, sidstring, ref sid);
            proc._imageName = ConvertFromWChar(imagename);
            proc._sidString = ConvertFromWChar(sidstring);
            proc._sessionId = sid;
            return proc;
        }

        /// <summary>
        /// The 32-bit id widens to the 64-bit parameter of SbieDll_KillOne.
        /// </summary>
        public static Boolean TerminateProcess(UInt32 processid)
        {
            return SandboxNative.SbieDll_KillOne(processid);
        }

        /// <summary>
        /// Sandbox.TerminateAllProcesses relies on the default sessionid of -1.
        /// </summary>
        public static Boolean TerminateAllProcesses(String boxname, Int32 sessionid = -1)
        {
            var utf16boxname = Encoding.Unicode.GetBytes(boxname + "\0");
            return SbieDll_KillAll(sessionid, utf16boxname);
        }

        /// <summary>
        /// Unlike the other wrappers this needs an instance. The result is the buffer decoded up to
        /// its first NUL.
        /// </summary>
        public String QueryConfiguration(String sectionName, String settingName, Int32 settingindex = 0)
        {
            var utf16sect = Encoding.Unicode.GetBytes(sectionName + "\0");
            var utf16setting = Encoding.Unicode.GetBytes(settingName + "\0");
            // 8000 bytes is 4000 UTF-16 characters; the buffer's length is passed as valuelen.
            var utf16value = new Byte[8000];
            SandboxNative.SbieApi_QueryConf(utf16sect, utf16setting, (UInt32)settingindex, utf16value, (UInt32)utf16value.Length);
            return ConvertFromWChar(utf16value);
        }

        /// <summary>
        /// In the default unchecked context, the cast turns the default -1 into 4294967295
        /// (0xFFFFFFFF).
        /// </summary>
        public static UInt32 ReloadConfiguration(Int32 sessionid = -1)
        {
            return SbieApi_ReloadConf((UInt32)sessionid);
        }

        [DllImport("SbieDll.dll")]
        private static extern void SbieDll_Hook(Char[] name, Delegate sourcefunc, Delegate detourfunc);

        /// <summary>
        /// The hook name is sent as a NUL-terminated char array, and both delegates are passed
        /// straight to SbieDll_Hook.
        /// </summary>
        public void SetHook(String hookName, Delegate sourcefunction, Delegate detourfunction)
        {
            SandboxNative.SbieDll_Hook((hookName + "\0").ToCharArray(), sourcefunction, detourfunction);
        }
    }
}
