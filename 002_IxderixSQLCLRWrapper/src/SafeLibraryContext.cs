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
