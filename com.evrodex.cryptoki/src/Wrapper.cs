/*
 * Wraps a PKCS#11 module that is loaded at run time. The static constructor installs a DllImport
 * resolver that maps the library name "cryptoki" to whatever CRYPTOKI_MODULE holds. For any other
 * name it returns IntPtr.Zero, which leaves default resolution in place. Each wrapper method
 * passes the native return value through Check, which turns anything other than CKR_OK into a
 * CryptokiException. Slot ids, flags and handles cross as 64-bit CK_ULONG values. PKCS#11 requires
 * C_Initialize before the other calls and C_Finalize last.
 */
using System;
using System.Runtime.InteropServices;

namespace com.evrodex.cryptoki {
    /// <summary>
    /// A PKCS#11 return value other than CKR_OK, with the function that gave it.
    /// </summary>
    public class CryptokiException : Exception {
        /// <summary>
        /// For example, Check("C_OpenSession", 0x3) produces "C_OpenSession failed: CKR
        /// 0x00000003".
        /// </summary>
        public CryptokiException(string function, ulong rv)
            : base(string.Format("{0} failed: CKR 0x{1:X8}", function, rv)) {
        }
    }

    /// <summary>
    /// CK_TOKEN_INFO as the module lays it out on Linux, where CK_ULONG is 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CK_TOKEN_INFO {
        /// <summary>
        /// PKCS#11 pads these text fields with blanks and adds no NUL terminator, so readers of
        /// them trim trailing spaces rather than search for an end byte.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] label;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] manufacturerID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] model;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] serialNumber;
        public ulong flags;
        public ulong ulMaxSessionCount;
        public ulong ulSessionCount;
        public ulong ulMaxRwSessionCount;
        public ulong ulRwSessionCount;
        public ulong ulMaxPinLen;
        public ulong ulMinPinLen;
        public ulong ulTotalPublicMemory;
        public ulong ulFreePublicMemory;
        public ulong ulTotalPrivateMemory;
        public ulong ulFreePrivateMemory;
        /// <summary>
        /// These are the two CK_VERSION pairs, each a major and a minor byte.
        /// </summary>
        public byte hardwareVersionMajor;
        public byte hardwareVersionMinor;
        public byte firmwareVersionMajor;
        public byte firmwareVersionMinor;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] utcTime;
    }

    /// <summary>
    /// The calls into the PKCS#11 module named by the environment variable CRYPTOKI_MODULE.
    /// </summary>
    internal static class Wrapper {
        private const string MODULE = "cryptoki";
        private const ulong CKR_OK = 0;

        static Wrapper() {
            // This runs once, before the first call into Native. CRYPTOKI_MODULE must by then hold
            // a path or name that NativeLibrary.Load can open.
            NativeLibrary.SetDllImportResolver(typeof(Wrapper).Assembly, (name, assembly, path) =>
                name == MODULE ? NativeLibrary.Load(Environment.GetEnvironmentVariable("CRYPTOKI_MODULE")) : IntPtr.Zero);
        }

        private static class Native {
            [DllImport(MODULE)] internal static extern ulong C_Initialize(IntPtr pInitArgs);
            [DllImport(MODULE)] internal static extern ulong C_Finalize(IntPtr pReserved);
            /// <summary>
            /// A tokenPresent of 0 is CK_FALSE, which asks for slots with or without a token.
            /// </summary>
            [DllImport(MODULE)] internal static extern ulong C_GetSlotList(byte tokenPresent, ulong[] pSlotList, ref ulong pulCount);
            [DllImport(MODULE)] internal static extern ulong C_GetTokenInfo(ulong slotID, out CK_TOKEN_INFO pInfo);
            [DllImport(MODULE)] internal static extern ulong C_OpenSession(ulong slotID, ulong flags, IntPtr pApplication, IntPtr notify, out ulong phSession);
        }

        /// <summary>
        /// Every native result goes through here, so a failure never reaches the caller as a plain
        /// number.
        /// </summary>
        private static void Check(string function, ulong rv) {
            if (rv != CKR_OK) {
                throw new CryptokiException(function, rv);
            }
        }

        internal static void C_Initialize() {
            Check("C_Initialize", Native.C_Initialize(IntPtr.Zero));
        }

        internal static void C_Finalize() {
            Check("C_Finalize", Native.C_Finalize(IntPtr.Zero));
        }

        /// <summary>
        /// Every slot of the module, with a token or not.
        /// </summary>
        internal static uint[] C_GetSlotList() {
            // These are the two calls of the PKCS#11 pattern. The first, with a null array,
            // returns the slot count. The second fills the array and sets count to how many slots
            // were written.
            ulong count = 0;
            Check("C_GetSlotList", Native.C_GetSlotList(0, null, ref count));
            ulong[] slots = new ulong[count];
            Check("C_GetSlotList", Native.C_GetSlotList(0, slots, ref count));
            // Sized from count after the second call, so with 3 slots reported both arrays hold 3.
            // Each cast keeps the low 32 bits of the id.
            uint[] ids = new uint[count];
            for (ulong i = 0; i < count; i++) {
                ids[i] = (uint)slots[i];
            }
            return ids;
        }

        internal static CK_TOKEN_INFO C_GetTokenInfo(uint slot) {
            Check("C_GetTokenInfo", Native.C_GetTokenInfo(slot, out CK_TOKEN_INFO info));
            return info;
        }

        internal static ulong C_OpenSession(uint slot, uint flags) {
            // Passing no application pointer and no notify callback means the module has nothing
            // to call back into.
            Check("C_OpenSession", Native.C_OpenSession(slot, flags, IntPtr.Zero, IntPtr.Zero, out ulong session));
            return session;
        }
    }
}
