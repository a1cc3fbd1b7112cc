/*
 * Wraps an FPE object in a SafeHandle so that Dispose or finalization disposes it exactly once;
 * the handle value is a fixed non-zero marker, not a real pointer.
 */
using Ixderix.SecureData.Enterprise.SqlClr;
using Microsoft.Win32.SafeHandles;
using System.Runtime.ConstrainedExecution;

namespace IxderixSQLCLRWrapper
{
  class SafeFormatPreservingEncryption : SafeHandleZeroOrMinusOneIsInvalid
  {
    public Ixderix.SecureData.Enterprise.SqlClr.FPE          FormatPreservingEncryption;

    public SafeFormatPreservingEncryption(Ixderix.SecureData.Enterprise.SqlClr.FPE formatKey) : base(true)
    {
      FormatPreservingEncryption = formatKey;
      SetHandle(new System.IntPtr(1)); // any valid value, so that Dispose and the finalizer call ReleaseHandle
    }

    /// <summary>
    /// Clearing the field after disposing means a later call does nothing.
    /// </summary>
    protected override bool ReleaseHandle()
    {
      if (FormatPreservingEncryption != null)
      {
        FormatPreservingEncryption.Dispose();
        FormatPreservingEncryption = null;
      }

      return true;
    }
  }
}
