/*
 * Opaque value types for native structures. Each one declares a single private field, and the Size
 * in StructLayout sets its whole byte size. Instances can therefore be allocated, copied and
 * passed by pointer to native code, while their contents cannot be read from C#.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using SelriLio;

/// <summary>
/// Size 4 equals the one int field, so no padding is added.
/// </summary>
[StructLayoutAttribute(LayoutKind.Sequential, Size=4)]
[NativeCppClassAttribute]
struct HINSTANCE__
{
    private int unused;
}

/// <summary>
/// Passed by pointer to the narrow-character getStatus overload; all 64 bytes are reserved even
/// though only one long is declared.
/// </summary>
[StructLayoutAttribute(LayoutKind.Sequential, Size=64)]
[UnsafeValueType]
[NativeCppClassAttribute]
struct SCARD_READERSTATEA
{
    private long unused;
}

/// <summary>
/// Wide-character counterpart, passed to the other getStatus overload, with the same 64-byte size.
/// </summary>
[StructLayoutAttribute(LayoutKind.Sequential, Size=64)]
[NativeCppClassAttribute]
[UnsafeValueType]
struct SCARD_READERSTATEW
{
    private long unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=16)]
[NativeCppClassAttribute]
[UnsafeValueType]
struct _GUID
{
    private int unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=48)]
[NativeCppClassAttribute]
struct _MEMORY_BASIC_INFORMATION
{
    private long unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=148)]
[NativeCppClassAttribute]
[UnsafeValueType]
struct _OSVERSIONINFOA
{
    private int unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=40)]
[NativeCppClassAttribute]
struct _RTL_CRITICAL_SECTION
{
    private long unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=76)]
[NativeCppClassAttribute]
[UnsafeValueType]
struct _SCARD_ATRMASK
{
    private int unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=8)]
[NativeCppClassAttribute]
struct _SCARD_IO_REQUEST
{
    private int unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=24)]
[NativeCppClassAttribute]
struct _SECURITY_ATTRIBUTES
{
    private long unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=16)]
[NativeCppClassAttribute]
[UnsafeValueType]
struct _SYSTEMTIME
{
    private short unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=8)]
[NativeCppClassAttribute]
struct _iobuf
{
    private long unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=48)]
[NativeCppClassAttribute]
[UnsafeValueType]
struct _stat64i32
{
    private long num;
}

/// <summary>
/// The largest of these blocks: 768 bytes reserved behind a single int.
/// </summary>
[StructLayoutAttribute(LayoutKind.Sequential, Size=768)]
[NativeCppClassAttribute]
[UnsafeValueType]
struct des3_context
{
    private int unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=8)]
[NativeCppClassAttribute]
struct cp
{
    private long unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=48)]
[NativeCppClassAttribute]
[UnsafeValueType]
struct stat
{
    private long unused;
}

[StructLayoutAttribute(LayoutKind.Sequential, Size=8)]
[NativeCppClassAttribute]
struct structVer
{
    private short unused;
}
