/*
 * P/Invoke declarations for the kernel32 calls RawSource uses to open, size and read sources.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace FileRecovery.Core;

internal static class Native
{
    public const uint GENERIC_READ = 0x80000000;

    /// <summary>
    /// Device control codes for DeviceIoControl; RawSource sends the disk length query and the
    /// extended access request.
    /// </summary>
    public const uint DISK_GET_LENGTH_INFO = 0x0007_405C;
    public const uint ALLOW_EXTENDED_DASD_IO = 0x0009_0083;
    public const uint STORAGE_QUERY_PROPERTY = 0x002D_1400;
    public const uint STORAGE_GET_DEVICE_NUMBER = 0x002D_1080;
    public const uint DISK_GET_GEOMETRY_EX = 0x0007_00A0;

    /// <summary>
    /// SetLastError lets callers read the Win32 error through Marshal.GetLastWin32Error when a call
    /// fails.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint sec, uint disp, uint flags, nint template);
    /// <summary>
    /// Takes raw pointers, so the caller must pin the buffer and keep the overlapped structure
    /// alive for the call.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
    public static extern unsafe bool ReadFile(SafeFileHandle h, byte* buf, int n, out int read, NativeOverlapped* ov);
    [DllImport("kernel32", EntryPoint = "GetFileSizeEx", SetLastError = true)]
    public static extern bool GetFileSizeEx(SafeFileHandle h, out long size);
    /// <summary>
    /// Passing null with zero length means a control code needs no input or output buffer.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "DeviceIoControl", SetLastError = true)]
    public static extern unsafe bool DeviceIoControl(SafeFileHandle h, uint code, void* inp, int inLen, void* outp, int outLen, out int ret, nint ov);
}
