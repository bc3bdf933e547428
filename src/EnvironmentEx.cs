using System;

namespace CommonTools
{
    /// <summary>
    /// Environment information that depends on the bitness of the process
    /// </summary>
    public static class EnvironmentEx
    {
        public enum SpecialFolderEx
        {
            ProgramFiles,
            ProgramFilesX86
        }

        /// <summary>
        /// True when the process runs as 64-bit
        /// </summary>
        public static bool Is64BitProcess()
        {
            return IntPtr.Size == 8;
        }

        /// <summary>
        /// Path of the special folder
        /// </summary>
        public static string GetFolderPath(SpecialFolderEx folder)
        {
            return Environment.GetFolderPath(folder == SpecialFolderEx.ProgramFilesX86 ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
        }
    }
}
