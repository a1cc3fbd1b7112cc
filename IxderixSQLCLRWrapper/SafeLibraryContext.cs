/*
 * Wraps a LibraryContext in a SafeHandle so that Dispose or the finalizer disposes the context,
 * with a fixed marker as the handle value.
 */
using Ixderix.SecureData.Enterprise.SqlClr;
using Microsoft.Win32.SafeHandles;
using System.Runtime.ConstrainedExecution;

namespace IxderixSQLCLRWrapper
{
  class SafeLibraryContext : SafeHandleZeroOrMinusOneIsInvalid
  {
    public LibraryContext         MyLibraryContext;

    public SafeLibraryContext(LibraryContext libraryContext) : base(true)
    {
      MyLibraryContext = libraryContext;
      SetHandle(new System.IntPtr(1)); // any valid value, so that Dispose and the finalizer call ReleaseHandle
    }

    protected override bool ReleaseHandle()
    {
      if (MyLibraryContext != null)
      {
        MyLibraryContext.Dispose();
        MyLibraryContext = null;
      }

      return true;
    }
  }
}
