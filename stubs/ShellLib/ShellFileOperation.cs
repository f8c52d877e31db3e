// Stand-in for the ShellLib wrapper of Windows' shell file operations (SHFileOperation), which
// cannot be had off Windows: only the members Sandbox.cs uses, doing the work with System.IO.
using System;
using System.IO;

namespace ShellLib {
    public class ShellFileOperation {
        public enum FileOperations {
            FO_COPY,
            FO_DELETE
        }

        [Flags]
        public enum ShellFileOperationFlags {
            FOF_NOCONFIRMATION = 1,
            FOF_NOERRORUI = 2
        }

        public FileOperations Operation;
        public ShellFileOperationFlags OperationFlags;
        public String[] SourceFiles;
        public String[] DestFiles;

        /// <summary>
        /// FO_COPY copies each source folder with all it holds to its destination; FO_DELETE deletes
        /// each source folder with all it holds. There is no dialog to suppress or confirm here.
        /// </summary>
        public void DoOperation() {
            for(int i = 0; i < SourceFiles.Length; i++) {
                if(Operation == FileOperations.FO_DELETE) Directory.Delete(SourceFiles[i], true);
                else CopyFolder(new DirectoryInfo(SourceFiles[i]), DestFiles[i]);
            }
        }

        static void CopyFolder(DirectoryInfo source, String target) {
            Directory.CreateDirectory(target);
            foreach(var file in source.GetFiles()) file.CopyTo(Path.Combine(target, file.Name), true);
            foreach(var folder in source.GetDirectories()) CopyFolder(folder, Path.Combine(target, folder.Name));
        }
    }
}
