/*
 * Holds the message texts that the library's exceptions carry. Texts with numbered placeholders
 * are completed with String.Format, as EnsureNotNullOrEmpty does with CannotBeNullOrEmpty and a
 * parameter name. The tests compare several formatted texts word for word, so changing one changes
 * what callers and tests see.
 */
namespace Ixderix.SecureData.Enterprise.SqlClr
{
    /// <summary>
    /// The library's error messages; String.Format fills the numbered placeholders.
    /// </summary>
    internal static class ErrorStrings
    {
        internal const string CannotBeNull = "{0} cannot be null.";
        internal const string CannotBeNullOrEmpty = "{0} cannot be null or empty.";
        internal const string ClientIdFieldViolatedCharConstraints = "The client ID {0} fields may hold only printable ASCII characters.";
        /// <summary>
        /// {0} names the group of client ID fields and {1} the highest length; the builder tests
        /// refuse a 129-character product name.
        /// </summary>
        internal const string ClientIdFieldViolatedLengthConstraints = "The client ID {0} fields may hold at most {1} characters.";
        /// <summary>
        /// This rule is stricter than the printable ASCII rule for the other fields: the builder
        /// tests refuse the product version "1.2 beta" because of its space.
        /// </summary>
        internal const string ClientIdProductFieldViolatedCharConstraints = "The client ID product fields may hold only letters, digits and the characters .(){}[]-_";
        internal const string FPEProtectInstancesExceedsLimit = "The native FPE protect objects would exceed their limit of {0}.";
        internal const string FPEAccessInstancesExceedsLimit = "The native FPE access objects would exceed their limit of {0}.";
        internal const string FailedToCallNativeMethod = "Failed to call the native SimpleAPI library.";
        internal const string FailedToGetVersionInformation = "Failed to get the version of the native SimpleAPI library.";
        /// <summary>
        /// Build raises this when GetFPEBuilder was called without a format and SetFormat was never
        /// used.
        /// </summary>
        internal const string FailedToSetFormat = "No format is set: give one to GetFPEBuilder or SetFormat.";
        internal const string InsufficientArgsForDataRanges = "Data ranges need at least two values.";
        internal const string LogicError = "Internal logic error.";
        internal const string MissingAuth = "No credentials are set: set a shared secret, or a username and password.";
        /// <summary>
        /// With {0} filled by keyNumber, this gives "keyNumber must be greater than zero.", the
        /// text the tests expect for key number 0.
        /// </summary>
        internal const string MustBeGreaterThanZero = "{0} must be greater than zero.";
        internal const string OutOfSequenceDispose = "The native FPE objects were disposed out of sequence.";
        internal const string PolicyIsRequired = "A policy URL or a policy file path is required.";
    }
}
