/*
 * Thin wrappers over the shell's SHFileOperation that copy, move or delete a path without
 * confirmation prompts, plus a helper that strips characters not allowed in file names. Each
 * wrapper returns SHFileOperation's result, where 0 means success. hwnd is the owner window for
 * any progress or error UI.
 */
using System;
using System.IO;

namespace Dorlaren.GARNOVO
{
    public partial class GARNOVO
    {
        public partial class Func
        {
            public class File
            {
                public static int ShellCopy(string src, string dst, IntPtr hwnd)
                {
                    win32api.SHFILEOPSTRUCT fs = new win32api.SHFILEOPSTRUCT();
                    fs.hwnd = hwnd;
                    fs.wFunc = win32api.FOFunc.FO_COPY;
                    // SHFileOperation takes a double-null-terminated list of paths, so the single
                    // path gets explicit terminators.
                    fs.pFrom = src + '\0' + '\0';
                    fs.pTo = dst + '\0' + '\0';
                    // No prompts appear for creating destination folders or overwriting files.
                    fs.fFlags = (win32api.FOFlags.FOF_NOCONFIRMMKDIR | win32api.FOFlags.FOF_NOCONFIRMATION);

                    return win32api.SHFileOperation(ref fs);
                }

                public static int ShellMove(string src, string dst, IntPtr hwnd)
                {
                    win32api.SHFILEOPSTRUCT fs = new win32api.SHFILEOPSTRUCT();
                    fs.hwnd = hwnd;
                    fs.wFunc = win32api.FOFunc.FO_MOVE;
                    fs.pFrom = src + '\0' + '\0';
                    fs.pTo = dst + '\0' + '\0';
                    fs.fFlags = (win32api.FOFlags.FOF_NOCONFIRMMKDIR | win32api.FOFlags.FOF_NOCONFIRMATION);

                    return win32api.SHFileOperation(ref fs);
                }

                public static int ShellDelete(string src, IntPtr hwnd)
                {
                    win32api.SHFILEOPSTRUCT fs = new win32api.SHFILEOPSTRUCT();
                    fs.hwnd = hwnd;
                    fs.wFunc = win32api.FOFunc.FO_DELETE;
                    fs.pFrom = src + '\0' + '\0';
                    fs.pTo = null;
                    // FOF_ALLOWUNDO sends deleted items to the Recycle Bin where possible instead
                    // of removing them outright.
                    fs.fFlags = (win32api.FOFlags.FOF_ALLOWUNDO | win32api.FOFlags.FOF_NOCONFIRMATION);

                    return win32api.SHFileOperation(ref fs);
                }

                public static string ValidFileName(string path)
                {
                    string str = path;
                    char[] c = Path.GetInvalidFileNameChars();
                    foreach(char cc in c)
                    {
                        // Example: "a:b?.txt" becomes "ab.txt". Path separators are also invalid
                        // in file names, so a full path passed here loses them.
                        str = str.Replace(cc.ToString(), "");
                    }

                    return str;
                }
            }
        }
    }
}
