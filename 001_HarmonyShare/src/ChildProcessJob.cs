/*
 * Creates a single Windows job object in the static initializer, set to kill its member processes
 * when the job's last handle closes, and assigns started helper processes to it. This code never
 * closes that handle, so the job lasts until the process itself ends. If creation or configuration
 * fails, the handle stays 0 and Add only logs.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Harmony.Share;

// Helpers started by Harmony Share end with it: the job kills them when its last handle closes.
internal static class ChildProcessJob
{
    private static readonly nint Job = Create();

    public static void Add(Process process, string name)
    {
        // When the job is 0, the short-circuit skips the assign call, so the logged error code is
        // whatever was last recorded on this thread.
        if (Job == 0 || !AssignProcessToJobObject(Job, process.Handle))
            NativeGStreamerPublisher.LogDiagnostic($"Could not tie {name} to Harmony Share's lifetime (error {Marshal.GetLastPInvokeError()}).");
    }

    private static nint Create()
    {
        var job = CreateJobObject(0, null);
        var limits = new ExtendedLimitInformation { LimitFlags = 0x2000 }; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
        // Information class 9 is the extended-limit class, and the length passed must equal the
        // 144-byte native x64 layout below. If either call fails, Create returns 0.
        return job != 0 && SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf<ExtendedLimitInformation>()) ? job : 0;
    }

    // JOBOBJECT_EXTENDED_LIMIT_INFORMATION (x64); only the basic limit flags are set.
    [StructLayout(LayoutKind.Explicit, Size = 144)]
    private struct ExtendedLimitInformation
    {
        /// <summary>
        /// LimitFlags lives in the embedded basic-limit block, at byte 16 of the x64 structure;
        /// every other byte stays zero.
        /// </summary>
        [FieldOffset(16)] public uint LimitFlags;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateJobObject(nint attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(nint job, int infoClass, ref ExtendedLimitInformation info, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(nint job, nint process);
}
