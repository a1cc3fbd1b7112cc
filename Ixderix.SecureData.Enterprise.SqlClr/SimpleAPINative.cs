/*
 * Declares platform-invoke bindings for a native library shipped as separate x86 and x64 DLLs,
 * plus a dispatcher that picks between them at run time. SimpleAPINative32 and SimpleAPINative64
 * declare the same entry points against the two DLLs. SimpleAPINative forwards each call to one of
 * them according to IntPtr.Size, so callers never name a bitness. The calls form a handle chain:
 * CreateLibCtx yields a library context, and CreateFPE takes that context and yields an fpe
 * handle. Protect, Access, the range variants and the key and identity queries take the fpe
 * handle, and DestroyFPE and DestroyLibCtx take the handles back. String arguments and results
 * cross the boundary through the custom marshaler named in each MarshalAs attribute.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixderix.SecureData.Enterprise.SqlClr
{
    /// <summary>
    /// Static extern declarations bound to the x86 DLL, which can only load into a 32-bit process;
    /// that is why SimpleAPINative reaches them only when IntPtr.Size is 4. No CallingConvention is
    /// given, so the platform default applies, which on 32-bit Windows is stdcall, and the native
    /// exports have to be declared to match it.
    /// </summary>
    internal class SimpleAPINative32
    {
        // 32-bit wrappers (direct marshalling to C/C++). There are also
        // 64-bit wrappers in a separate class (direct marshalling to C/C++).

        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern void SimpleAPIGetVersionString([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string version);
        /// <summary>
        /// Returns the version as a plain int with no error channel; like the version string call
        /// it takes no handle, so it can be called before any context exists.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int SimpleAPIGetVersionNumber();
        /// <summary>
        /// Takes a plain int code and no handle, so it can describe a code even after the handle
        /// whose call produced that code has been destroyed.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern void SimpleAPIGetErrorCodeString(int code, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails);
        /// <summary>
        /// Takes no handle and returns a bare int, with no errorDetails string alongside it.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int SimpleAPIGetLogicErrorCode();

        /// <summary>
        /// Creates the library context that CreateFPE takes as its first argument; the handle comes
        /// back in libraryContext and any failure text in errorDetails. The enableMemoryCache,
        /// allowShortFPE and allowNonHardwareRNG arguments are 32-bit ints rather than bool, so
        /// whatever int the caller gives is sent with no conversion.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int CreateLibCtx(out IntPtr libraryContext,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string policyURL,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string policyFilePath,
                            int enableMemoryCache,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string fileCachePath,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdProduct,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdProductVersion,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdOS,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdOSVersion,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdFramework,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdDevice,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdDeviceVersion,
                            int allowShortFPE,
                            int allowNonHardwareRNG,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        /// <summary>
        /// Takes the context from CreateLibCtx by value, so the caller's IntPtr keeps its old value
        /// after this returns.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int DestroyLibCtx(IntPtr libraryContext);

        /// <summary>
        /// Builds an fpe handle from a library context plus identity, format and credential
        /// strings; the int protect argument is forwarded untouched. The handle returned in fpe is
        /// what Protect, Access, the range calls, the key queries and DestroyFPE all take first.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int CreateFPE(IntPtr libraryContext,
                            out IntPtr fpe,
                            int protect,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string identity,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string format,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string sharedSecret,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string username,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string password,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        /// <summary>
        /// Takes one plaintext and an explicit key number, returning ciphertext and errorDetails
        /// through out strings; keyNumber is unsigned, so a negative value can't be passed without
        /// a cast.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int Protect (IntPtr fpe,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string plaintext,
                            uint keyNumber,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string ciphertext,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        /// <summary>
        /// Reverse direction of Protect for one value; it takes no key number, so nothing on the
        /// managed side selects a key for this call.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int Access(IntPtr fpe,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string ciphertext,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string plaintext,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        /// <summary>
        /// Batch form of Protect: all plaintexts travel in one string with numElements as a
        /// separate unsigned count, and the results come back as one ciphertexts string. The
        /// declaration does not tie the count to the string's contents, so keeping the two
        /// consistent falls to the caller; unlike Protect there is no keyNumber parameter.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int ProtectDataRanges(IntPtr fpe,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string plaintexts,
                            uint numElements,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string ciphertexts,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        /// <summary>
        /// Mirror of ProtectDataRanges for the reverse direction, with the same shape of one packed
        /// string plus a count in and one packed string out.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int AccessDataRanges(IntPtr fpe,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string ciphertexts,
                            uint numElements,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string plaintexts,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        /// <summary>
        /// Reads back an identity string for an existing fpe handle; it takes no identity argument,
        /// so the string comes from what the handle already holds.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int GetFullIdentity(IntPtr fpe,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string fullIdentityString,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        /// <summary>
        /// Returns a raw pointer plus an unsigned count rather than a managed array, so the caller
        /// has to read keyNumbersSize entries starting at keyNumbers itself; no managed copy is
        /// built and nothing in this declaration frees that memory.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int GetKeyNumbers(IntPtr fpe, out IntPtr keyNumbers, out uint keyNumbersSize, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails);

        /// <summary>
        /// Yields a single uint key number, the same type Protect's keyNumber accepts, so the
        /// result can be passed straight into Protect.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int GetCurrentKeyNumber(IntPtr fpe, out uint currentKeyNumber, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails);

        /// <summary>
        /// Counterpart of CreateFPE; like DestroyLibCtx it returns an int and has no errorDetails
        /// output.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x86.dll")]
        internal static extern int DestroyFPE(IntPtr fpe);

    }

    /// <summary>
    /// Same entry points and parameter lists as SimpleAPINative32, bound to the x64 DLL. A
    /// signature change on one side has to be copied to the other and to SimpleAPINative, since the
    /// three are kept in step only by hand. The DLL is named without a path, so the normal Windows
    /// DLL search decides which file is loaded.
    /// </summary>
    internal class SimpleAPINative64
    {
        // 64-bit wrappers (direct marshalling to C/C++).

        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern void SimpleAPIGetVersionString([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string version);
        /// <summary>
        /// P/Invoke resolves an entry point on its first call, so this DLL is loaded only once one
        /// of these methods is actually invoked; in a 32-bit process the dispatcher never calls
        /// here, so this DLL is never touched.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int SimpleAPIGetVersionNumber();
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern void SimpleAPIGetErrorCodeString(int code, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails);
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int SimpleAPIGetLogicErrorCode();

        /// <summary>
        /// In a 64-bit process the IntPtr out parameters are 8 bytes, matching native pointers;
        /// this is why the handles are typed IntPtr rather than int in both classes.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int CreateLibCtx(out IntPtr libraryContext,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string policyURL,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string policyFilePath,
                            int enableMemoryCache,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string fileCachePath,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdProduct,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdProductVersion,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdOS,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdOSVersion,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdFramework,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdDevice,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string clientIdDeviceVersion,
                            int allowShortFPE,
                            int allowNonHardwareRNG,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        /// <summary>
        /// A context created through one DLL means something only to that DLL; the dispatcher's
        /// branch never changes within a process, so it keeps create and destroy on the same DLL.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int DestroyLibCtx(IntPtr libraryContext);

        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int CreateFPE(IntPtr libraryContext,
                            out IntPtr fpe,
                            int protect,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string identity,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string format,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string sharedSecret,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string username,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string password,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        /// <summary>
        /// keyNumber is a uint, 32 bits wide in both classes, so unlike the IntPtr handles it
        /// doesn't change size with the process bitness.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int Protect (IntPtr fpe,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string plaintext,
                            uint keyNumber,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string ciphertext,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int Access(IntPtr fpe,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string ciphertext,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string plaintext,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int ProtectDataRanges(IntPtr fpe,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string plaintexts,
                            uint numElements,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string ciphertexts,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int AccessDataRanges(IntPtr fpe,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] string ciphertexts,
                            uint numElements,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string plaintexts,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int GetFullIdentity(IntPtr fpe,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string fullIdentityString,
                            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails
                            );

        /// <summary>
        /// keyNumbersSize stays a 32-bit uint while the keyNumbers pointer widens to 8 bytes here,
        /// so the reported count can't exceed uint.MaxValue whatever the bitness.
        /// </summary>
        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int GetKeyNumbers(IntPtr fpe, out IntPtr keyNumbers, out uint keyNumbersSize, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails);

        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int GetCurrentKeyNumber(IntPtr fpe, out uint currentKeyNumber, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails);

        [DllImport(@"Ixderix.SecureData.SqlClr.Native.x64.dll")]
        internal static extern int DestroyFPE(IntPtr fpe);
    }

    /// <summary>
    /// Entry point for the rest of the assembly: each method tests IntPtr.Size, which is 4 in a
    /// 32-bit process and 8 in a 64-bit one, and forwards its arguments unchanged to the matching
    /// class. The native result is returned as is; no method here checks return codes or throws, so
    /// turning a result into an exception is left to callers.
    /// </summary>
    internal class SimpleAPINative
    {
        // Provide architecture-independent 
        // Windows 32/64 support for SQL CLR
        internal static void SimpleAPIGetVersionString(out string version)
        {
            // IntPtr.Size is fixed for the life of the process, so this branch goes the same way
            // on every call; any size other than 4 takes the 64-bit path.
            if (IntPtr.Size == 4)
                SimpleAPINative32.SimpleAPIGetVersionString(out version);
            else
                SimpleAPINative64.SimpleAPIGetVersionString(out version);
        }
        internal static int SimpleAPIGetVersionNumber()
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.SimpleAPIGetVersionNumber();
            else return SimpleAPINative64.SimpleAPIGetVersionNumber();
        }
        /// <summary>
        /// This is the call VeException.CreateWrappedMessage makes when it is given a null message.
        /// With ErrorCode 5, for example, the exception's Message becomes whatever text the native
        /// side returns for 5.
        /// </summary>
        internal static void SimpleAPIGetErrorCodeString(int code, out string errorDetails)
        {
            if (IntPtr.Size == 4)
                SimpleAPINative32.SimpleAPIGetErrorCodeString(code, out errorDetails);
            else
                SimpleAPINative64.SimpleAPIGetErrorCodeString(code, out errorDetails);
        }
        internal static int SimpleAPIGetLogicErrorCode()
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.SimpleAPIGetLogicErrorCode();
            else
                return SimpleAPINative64.SimpleAPIGetLogicErrorCode();
        }

        /// <summary>
        /// Exposes the same fifteen parameters as the extern declarations, in the same order. Every
        /// argument is positional and many are strings, so swapping two adjacent string parameters,
        /// such as clientIdOS and clientIdOSVersion, would still compile and send the values to the
        /// wrong slots.
        /// </summary>
        internal static int CreateLibCtx(out IntPtr libraryContext,
                            string policyURL,
                            string policyFilePath,
                            int enableMemoryCache,
                            string fileCachePath,
                            string clientIdProduct,
                            string clientIdProductVersion,
                            string clientIdOS,
                            string clientIdOSVersion,
                            string clientIdFramework,
                            string clientIdDevice,
                            string clientIdDeviceVersion,
                            int allowShortFPE,
                            int allowNonHardwareRNG,
                            out string errorDetails
                            )
        {
            // Each branch assigns libraryContext and errorDetails through its own call, which
            // meets the C# rule that every out parameter is set before the method returns.
            if (IntPtr.Size == 4)
                return SimpleAPINative32.CreateLibCtx(out libraryContext,
                                                          policyURL,
                                                          policyFilePath,
                                                          enableMemoryCache,
                                                          fileCachePath,
                                                          clientIdProduct,
                                                          clientIdProductVersion,
                                                          clientIdOS,
                                                          clientIdOSVersion,
                                                          clientIdFramework,
                                                          clientIdDevice,
                                                          clientIdDeviceVersion,
                                                          allowShortFPE,
                                                          allowNonHardwareRNG,
                                                          out errorDetails);
            else
                return SimpleAPINative64.CreateLibCtx(out libraryContext, 
                                                          policyURL,
                                                          policyFilePath,
                                                          enableMemoryCache,
                                                          fileCachePath,
                                                          clientIdProduct,
                                                          clientIdProductVersion,
                                                          clientIdOS,
                                                          clientIdOSVersion,
                                                          clientIdFramework,
                                                          clientIdDevice,
                                                          clientIdDeviceVersion,
                                                          allowShortFPE,
                                                          allowNonHardwareRNG,
                                                          out errorDetails);

        }

        internal static int DestroyLibCtx(IntPtr libraryContext)
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.DestroyLibCtx(libraryContext);
            else
                return SimpleAPINative64.DestroyLibCtx(libraryContext);
        }

        /// <summary>
        /// Takes the context from CreateLibCtx; the fpe handle it outputs is the first argument of
        /// every method declared after this one in this class.
        /// </summary>
        internal static int CreateFPE(IntPtr libraryContext,
                            out IntPtr fpe,
                            int protect,
                            string identity,
                            string format,
                            string sharedSecret,
                            string username,
                            string password,
                            out string errorDetails
                            )
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.CreateFPE(libraryContext,
                                                       out fpe,
                                                       protect,
                                                       identity,
                                                       format,
                                                       sharedSecret,
                                                       username,
                                                       password,
                                                       out errorDetails);
            else
                return SimpleAPINative64.CreateFPE(libraryContext,
                                                       out fpe,
                                                       protect,
                                                       identity,
                                                       format,
                                                       sharedSecret,
                                                       username,
                                                       password,
                                                       out errorDetails);
        }

        /// <summary>
        /// Single-value path: one native call per value. ProtectDataRanges instead takes many
        /// values in one call, but without a key number.
        /// </summary>
        internal static int Protect(IntPtr fpe,
                            string plaintext,
                            uint keyNumber,
                            out string ciphertext,
                            out string errorDetails
                            )
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.Protect(fpe,
                                                     plaintext,
                                                     keyNumber,
                                                     out ciphertext,
                                                     out errorDetails);
            else
                return SimpleAPINative64.Protect(fpe,
                                                     plaintext,
                                                     keyNumber,
                                                     out ciphertext,
                                                     out errorDetails);
        }

        internal static int Access(IntPtr fpe,
                            string ciphertext,
                            out string plaintext,
                            out string errorDetails
                            )
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.Access(fpe, ciphertext, out plaintext, out errorDetails);
            else
                return SimpleAPINative64.Access(fpe, ciphertext, out plaintext, out errorDetails);
        }

        /// <summary>
        /// For example, with three values numElements is 3 and plaintexts carries all three in one
        /// string; the results come back as the single ciphertexts string.
        /// </summary>
        internal static int ProtectDataRanges(IntPtr fpe,
                            string plaintexts,
                            uint numElements,
                            out string ciphertexts,
                            out string errorDetails
                            )
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.ProtectDataRanges(fpe, plaintexts, numElements, out ciphertexts, out errorDetails);
            else
                return SimpleAPINative64.ProtectDataRanges(fpe, plaintexts, numElements, out ciphertexts, out errorDetails);
        }

        internal static int AccessDataRanges(IntPtr fpe,
                            string ciphertexts,
                            uint numElements,
                            out string plaintexts,
                            out string errorDetails
                            )
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.AccessDataRanges(fpe,
                                                               ciphertexts, 
                                                               numElements, 
                                                               out plaintexts,
                                                               out errorDetails);
            else
                return SimpleAPINative64.AccessDataRanges(fpe,
                                                               ciphertexts, 
                                                               numElements, 
                                                               out plaintexts,
                                                               out errorDetails);
        }

        internal static int GetFullIdentity(IntPtr fpe,
                            out string fullIdentityString,
                            out string errorDetails
                            )
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.GetFullIdentity(fpe,
                                                             out fullIdentityString,
                                                             out errorDetails);
            else
                return SimpleAPINative64.GetFullIdentity(fpe,
                                                             out fullIdentityString,
                                                             out errorDetails);
        }

        /// <summary>
        /// Passes the raw pointer and count through without copying. This method is ordinary
        /// managed code, so the MarshalAs attribute on errorDetails takes effect only at the extern
        /// call it forwards to.
        /// </summary>
        internal static int GetKeyNumbers(IntPtr fpe, out IntPtr keyNumbers, out uint keyNumbersSize, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails)
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.GetKeyNumbers(
                    fpe,
                    out keyNumbers,
                    out keyNumbersSize,
                    out errorDetails);
            else
                return SimpleAPINative64.GetKeyNumbers(
                    fpe,
                    out keyNumbers,
                    out keyNumbersSize,
                    out errorDetails);
        }

        internal static int GetCurrentKeyNumber(IntPtr fpe, out uint currentKeyNumber, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Ixderix.SecureData.Enterprise.SqlClr.UTF8String")] out string errorDetails)
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.GetCurrentKeyNumber(fpe, out currentKeyNumber, out errorDetails);
            else
                return SimpleAPINative64.GetCurrentKeyNumber(fpe, out currentKeyNumber, out errorDetails);
        }

        /// <summary>
        /// Takes the handle by value like DestroyLibCtx, so the caller's IntPtr is unchanged
        /// afterwards; clearing it, if needed, is up to the caller.
        /// </summary>
        internal static int DestroyFPE(IntPtr fpe)
        {
            if (IntPtr.Size == 4)
                return SimpleAPINative32.DestroyFPE(fpe);
            else
                return SimpleAPINative64.DestroyFPE(fpe);
        }

    }

}
