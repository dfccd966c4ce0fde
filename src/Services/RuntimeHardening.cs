using System.Runtime.InteropServices;

namespace SafeSweep.Services;

/// <summary>
/// Limits native DLL loading to the system folder and the app's folder, so a DLL planted in the
/// working directory or on PATH is never loaded.
/// </summary>
internal static class RuntimeHardening
{
    private const uint LoadLibrarySearchApplicationDir = 0x00000200;
    private const uint LoadLibrarySearchSystem32 = 0x00000800;

    public static void Apply()
    {
        if (!OperatingSystem.IsWindows()) return;
        SetDefaultDllDirectories(LoadLibrarySearchApplicationDir | LoadLibrarySearchSystem32);
        // An empty string removes the current directory from the search order.
        SetDllDirectory(string.Empty);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetDefaultDllDirectories(uint directoryFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetDllDirectory(string pathName);
}
