/*
 * The Windows shell actions of the three preview lists: open a file or folder with its default
 * program, the Open with chooser, Explorer with the item selected, and the Properties sheet. Each
 * returns null when the shell took the request, or a message for the user when it did not.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace FileSorter;

internal static class FileActions
{
    /// <summary>Opens the file with its default program, or a folder in Explorer.</summary>
    public static string? Open(string path)
        => Run(path, () => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));

    /// <summary>Shows Windows' "Open with" chooser for the file.</summary>
    public static string? OpenWith(string path)
        => Run(path, () => Process.Start("rundll32.exe", $"shell32.dll,OpenAs_RunDLL {path}"));

    /// <summary>Opens the containing folder in Explorer with the item selected.</summary>
    public static string? ShowInFolder(string path)
        => Run(path, () => Process.Start("explorer.exe", $"/select,\"{path}\""));

    /// <summary>Opens the shell's Properties sheet of the file or folder.</summary>
    public static string? Properties(string path)
        => Run(path, () =>
        {
            var info = new ShellExecuteInfo
            {
                cbSize = Marshal.SizeOf<ShellExecuteInfo>(),
                fMask  = SeeMaskInvokeIdList,
                lpVerb = "properties",
                lpFile = path,
                nShow  = SwShow
            };
            if (!ShellExecuteEx(ref info)) throw new Win32Exception(Marshal.GetLastWin32Error());
        });

    /// <summary>
    /// A path that has gone since the list was built gets a plain message; any failure of the
    /// shell call itself becomes its message.
    /// </summary>
    private static string? Run(string path, Action action)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return $"{path}\n\nis no longer there. It may have been moved, renamed or deleted.";
        try
        {
            action();
            return null;
        }
        catch (Exception ex)
        {
            return $"Could not open {path}:\n\n{ex.Message}";
        }
    }

    private const uint SeeMaskInvokeIdList = 0x0000000C;
    private const int  SwShow              = 5;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellExecuteInfo
    {
        public int     cbSize;
        public uint    fMask;
        public nint    hwnd;
        public string? lpVerb;
        public string? lpFile;
        public string? lpParameters;
        public string? lpDirectory;
        public int     nShow;
        public nint    hInstApp;
        public nint    lpIDList;
        public string? lpClass;
        public nint    hkeyClass;
        public uint    dwHotKey;
        public nint    hIcon;
        public nint    hProcess;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellExecuteEx(ref ShellExecuteInfo info);
}
