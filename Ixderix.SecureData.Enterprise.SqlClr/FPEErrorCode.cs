namespace Ixderix.SecureData.Enterprise.SqlClr
{
    /// <summary>
    /// Status codes returned by the native SimpleAPI calls.
    /// </summary>
    internal static class FPEErrorCode
    {
        internal const int FPE_OK = 0;
    }
}
