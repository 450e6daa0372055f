using System.Runtime.InteropServices;

/// <summary>
/// The native half of e: memory, pthread mutexes (libc through P/Invoke), the tick count and the
/// trace.
/// </summary>
static unsafe class Module1
{
    /// <summary>
    /// sizeof(pthread_mutex_t) in glibc on the machine this runs on: 48 on 64-bit Arm, 40 on x86-64.
    /// </summary>
    private static readonly ulong PTHREAD_MUTEX_SIZE =
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 48UL : 40UL;

    [DllImport("libc")]
    public static extern void* malloc(ulong size);

    [DllImport("libc")]
    public static extern void free(void* ptr);

    [DllImport("libc")]
    public static extern int pthread_mutex_init(void* mutex, long attr);

    [DllImport("libc")]
    public static extern int pthread_mutex_destroy(void* mutex);

    [DllImport("libc")]
    public static extern int pthread_mutex_lock(void* mutex);

    [DllImport("libc")]
    public static extern int pthread_mutex_unlock(void* mutex);

    public static ulong pthread_mutex_sizeof()
    {
        return PTHREAD_MUTEX_SIZE;
    }

    /// <summary>
    /// Milliseconds since the system started.
    /// </summary>
    public static ulong GetTickCount()
    {
        return (ulong)System.Environment.TickCount64;
    }

    /// <summary>
    /// A NUL-terminated UTF-8 copy of s in native memory, which free releases.
    /// </summary>
    public static sbyte* StringToCharPtr(string s)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
        byte* copy = (byte*)malloc((ulong)bytes.Length + 1);
        Marshal.Copy(bytes, 0, (System.IntPtr)copy, bytes.Length);
        copy[bytes.Length] = 0;
        return (sbyte*)copy;
    }

    public static void cLogTrace(sbyte* line)
    {
        System.Diagnostics.Trace.WriteLine(Marshal.PtrToStringUTF8((System.IntPtr)line), "e");
    }
}
