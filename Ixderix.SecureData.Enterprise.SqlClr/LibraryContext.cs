/*
 * Collects policy source, cache, client-identity and security settings in a mutable Builder. Build
 * passes the builder to the LibraryContext constructor, which copies it, checks that a policy
 * source is set and hands every setting to the native SimpleAPI call that creates a library
 * context. That call writes the resulting native handle into the copied builder's field, where it
 * stays until Dispose passes it to the native destroy call and clears it; GetNativeLibraryContext
 * reads it. The client ID setters check length and characters before storing anything, so a
 * rejected value leaves the builder unchanged. Equality and hashing cover only the settings, never
 * the handle.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace Ixderix.SecureData.Enterprise.SqlClr
{
    /// <summary>
    /// LibraryContext contains the configuration information for the SecureData SqlClr Library.
    /// It is immutable and instances should be created through the <see cref="Builder"/> class.
    /// <para>
    /// The LibraryContext is thread-safe when it is created.
    /// </para>
    /// </summary>
    public class LibraryContext : IDisposable 
    {
        /// <summary>
        /// Contains the LibraryContext settings.
        /// </summary>
        internal Builder LibraryContextBuilder;

        /// <summary>
        /// Initializes a new instance of the <see cref="LibraryContext"/> class using the specified builder.
        /// <para>
        /// This method is only accessible from within the assembly. External users should call Build() on the
        /// <see cref="Builder"/> class.
        /// </para>
        /// </summary>
        /// <param name="builder">The <see cref="Builder"/> that contains the library context settings.</param>
        /// <exception cref="VeException">If there was a problem creating the library context.</exception>
        internal LibraryContext(Builder builder) 
        {
            // Make a copy of the builder to make it immutable in case the user later modifies it
            this.LibraryContextBuilder = new Builder(builder);

            // Filled by the native call through its out parameter; it is read only when that call
            // returns a nonzero status.
            string statusMessage = null;

            // The try covers both validation and the native call, so loading or marshaling
            // failures that surface as SystemException are reported as a VeException.
            try
            {
                // Runs before the native call, so a builder with neither a policy URL nor a policy
                // file path throws before any native context is created.
                LibraryContextBuilder.Validate();

                // The out argument writes the handle into the copied builder, never into the
                // caller's builder, so each Build call on the same builder gets its own handle.
                // Booleans cross the native boundary as 1 or 0. The framework version string is
                // computed at call time and is not stored in the builder.
                int status = SimpleAPINative.CreateLibCtx(
                    out LibraryContextBuilder.NativeLibraryContext,
                    LibraryContextBuilder.PolicyURL,
                    LibraryContextBuilder.PolicyFilePath,
                    LibraryContextBuilder.MemoryCacheIsEnabled ? 1 : 0,
                    LibraryContextBuilder.FileCachePath,
                    LibraryContextBuilder.ClientIdProductName,
                    LibraryContextBuilder.ClientIdProductVersion,
                    LibraryContextBuilder.ClientIdOSName,
                    LibraryContextBuilder.ClientIdOSVersion,
                    GetFrameworkVersion(),
                    LibraryContextBuilder.ClientIdDeviceName,
                    LibraryContextBuilder.ClientIdDeviceVersion,
                    LibraryContextBuilder.ShortFPEIsAllowed ? 1 : 0,
                    LibraryContextBuilder.NonHardwareRNGIsAllowed ? 1 : 0,
                    out statusMessage
                );

                // Zero means success; any other status is handed to VeException together with the
                // message text returned by the native call.
                if(status != FPEErrorCode.FPE_OK) {
                    throw new VeException(null, status, statusMessage);
                }
            }
            catch (SystemException e)
            {
                // Covers exceptions such as DllNotFoundException or EntryPointNotFoundException,
                // which derive from SystemException, and passes the caught exception along to
                // VeException.
                throw new VeException(ErrorStrings.FailedToCallNativeMethod, e);
            }
        }

        /// <summary>
        /// Returns the .Net Framework version string.
        /// <para>
        /// The string is built from System.Environment.Version, with a label based on its major version.
        /// </para>
        /// </summary>
        /// <returns>The .Net Framework version string.</returns>
        internal String GetFrameworkVersion() {
            String frameworkVersion;

            // Labels by runtime major version only. For example, 2.0.50727.8000 becomes
            // "2.0.50727.8000 (3.5)", 4.0.30319.42000 becomes "4.0.30319.42000 (4.0+)", and any
            // other major number falls to the Unknown label.
            if(System.Environment.Version.Major == 2) {
                frameworkVersion = string.Format("{0} (3.5)", System.Environment.Version.ToString());
            } else if(System.Environment.Version.Major == 4) {
                frameworkVersion = string.Format("{0} (4.0+)", System.Environment.Version.ToString());
            } else {
                frameworkVersion = string.Format("{0} (Unknown)", System.Environment.Version.ToString());
            }

            return frameworkVersion;
        }

        /// <summary>
        /// Returns the native SimpleAPI library context.
        /// <para>
        /// This method is only accessible from within the assembly.
        /// </para>
        /// </summary>
        /// <returns>The native SimpleAPI library context.</returns>
        internal IntPtr GetNativeLibraryContext() {
            // The value comes from the builder copy made in the constructor. Only the native
            // create call sets that field, so a constructed instance holds the handle that call
            // produced until Dispose clears it.
            return LibraryContextBuilder.NativeLibraryContext;
        }

        /// <summary>
        /// Returns the current version of the SecureData Enterprise Client SDK for .Net AssemblyInfo.
        /// </summary>
        /// <returns>The AssemblyInfo revision of the SecureData .Net SDK.</returns>
        /// <exception cref="VeException">If there was a problem getting the version.</exception>
        public static String GetVersion()
        {
            String version = null;

            try
            {
                // Static and independent of any context, so it can be called before a
                // LibraryContext is built; the native call returns the text through an out
                // parameter.
                SimpleAPINative.SimpleAPIGetVersionString(out version);
            }
            catch (SystemException e)
            {
                throw new VeException(ErrorStrings.FailedToGetVersionInformation, e);
            }

            return version;
        }

        /// <summary>
        /// Returns the integer-returning version of the SecureData DLL for .Net AssemblyInfo.
        /// <para>
        /// Calls the DLL P/Invoke method to return the proper integer version.
        /// </para>
        /// </summary>
        /// <returns>The AssemblyInfo revision of the SecureData .Net SDK.</returns>
        /// <exception cref="VeException">If there was a problem getting the version.</exception>
        public static int GetVersionNumber()
        {
            int versionNumber = 0;

            try
            {
                // Unlike GetVersion, this gets the number as the native return value. The initial
                // 0 is never returned on failure, because a failure throws instead.
                versionNumber = SimpleAPINative.SimpleAPIGetVersionNumber();
            }
            catch (SystemException e)
            {
                throw new VeException(ErrorStrings.FailedToGetVersionInformation, e);
            }

            return versionNumber;
        }

        /// <summary>
        /// Gets an FPE builder.
        /// </summary>
        /// <param name="format">The format of the FPE object.</param>
        /// <returns>FPE builder.</returns>
        public FPE.Builder GetFPEBuilder(String format) {
            // A null or empty format is rejected here. The parameterless overload below is the way
            // to get a builder without a format; it passes null to FPE.Builder.
            Utilities.EnsureNotNullOrEmpty(format, "format");

            return new FPE.Builder(this, format);
        }

        /// <summary>
        /// Gets an FPE builder.
        /// </summary>
        /// <returns>FPE builder.</returns>
        public FPE.Builder GetFPEBuilder() {
            return new FPE.Builder(this, null);
        }

        /// <summary>
        /// Returns a string representation of the LibraryContext.
        /// </summary>
        /// <returns>A string representation of the LibraryContext.</returns>
        public override String ToString()
        {
            // Delegates to the builder copy, so the text shows the settings as they were at
            // construction and omits the native handle.
            return LibraryContextBuilder.ToString();
        }

        /// <summary>
        /// Destroys the native SimpleAPI library context.
        /// </summary>
        public void Dispose() {
            // Passes true so the native context is destroyed, then tells the runtime that no
            // finalization is needed for this object.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destroys the native SimpleAPI library context.
        /// </summary>
        /// <param name="disposing">If true, the native LibraryContext object will be deleted.</param>
        protected virtual void Dispose(bool disposing) {
            // A false argument does nothing, so the native handle is destroyed only when the
            // public Dispose runs or a subclass calls this with true, and only once.
            if (disposing && LibraryContextBuilder.NativeLibraryContext != IntPtr.Zero) {
                SimpleAPINative.DestroyLibCtx(LibraryContextBuilder.NativeLibraryContext);
                LibraryContextBuilder.NativeLibraryContext = IntPtr.Zero;
            }
        }

        /// <summary>
        /// This class is used to configure and instantiate a LibraryContext instance.
        /// <para>
        /// The LibraryContext class is immutable, so the Builder class should be used to configure
        /// and create a LibraryContext instance.
        /// </para>
        /// </summary>
        public class Builder : IEquatable<Builder>
        {
            /// <summary>
            /// The default maximum length of the client ID strings for product, OS, and device.
            /// </summary>
            internal static int MAX_FIELD_STRING_LENGTH = 128;

            // Variables accessible to all classes in this package.
            internal string PolicyURL;
            /// <summary>
            /// PolicyURL and PolicyFilePath are kept mutually exclusive by their setters; Validate
            /// requires at least one of them to be non-null.
            /// </summary>
            internal string PolicyFilePath;
            /// <summary>
            /// Defaults to true, unlike the two security flags below, which stay false until
            /// AllowShortFPE or AllowNonHardwareRNG sets them.
            /// </summary>
            internal bool MemoryCacheIsEnabled = true;
            /// <summary>
            /// Null unless SetFileCachePath is called; it is passed to the native call as it
            /// stands.
            /// </summary>
            internal string FileCachePath;
            /// <summary>
            /// The six client ID fields are set in name/version pairs. Only the name must be
            /// non-empty, and each value is limited to MAX_FIELD_STRING_LENGTH characters.
            /// </summary>
            internal string ClientIdProductName;
            internal string ClientIdProductVersion;
            internal string ClientIdOSName;
            internal string ClientIdOSVersion;
            internal string ClientIdDeviceName;
            internal string ClientIdDeviceVersion;
            /// <summary>
            /// Both flags are false by default and reach the native layer as 1 or 0.
            /// </summary>
            internal bool ShortFPEIsAllowed;
            internal bool NonHardwareRNGIsAllowed;

            /// <summary>
            /// Hidden from debugger variable windows. It stays zero in every builder a caller holds
            /// and is set only in the copy owned by a LibraryContext.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal IntPtr NativeLibraryContext = IntPtr.Zero;

            /// <summary>
            /// Copy constructor.
            /// <para>
            /// Creates a new builder from the specified builder.
            /// </para>
            /// </summary>
            /// <param name="other">The builder to copy.</param>
            internal Builder(Builder other)
            {
                // Copies every setting but not NativeLibraryContext, so the copy starts at
                // IntPtr.Zero and two contexts never share a handle through their builders.
                // Sharing the string references is enough because strings are immutable.
                this.PolicyURL = other.PolicyURL;
                this.PolicyFilePath = other.PolicyFilePath;
                this.MemoryCacheIsEnabled = other.MemoryCacheIsEnabled;
                this.FileCachePath = other.FileCachePath;
                this.ClientIdProductName = other.ClientIdProductName;
                this.ClientIdProductVersion = other.ClientIdProductVersion;
                this.ClientIdOSName = other.ClientIdOSName;
                this.ClientIdOSVersion = other.ClientIdOSVersion;
                this.ClientIdDeviceName = other.ClientIdDeviceName;
                this.ClientIdDeviceVersion = other.ClientIdDeviceVersion;
                this.ShortFPEIsAllowed = other.ShortFPEIsAllowed;
                this.NonHardwareRNGIsAllowed = other.NonHardwareRNGIsAllowed;
            }

            /// <summary>
            /// Returns a string representation of the Builder.
            /// </summary>
            /// <returns>A string representation of the Builder.</returns>
            public override String ToString()
            {
                // Lists each setting on its own line. Every line ends with CRLF plus a space, so
                // each line after the first starts indented by one space. A null string appends
                // nothing, leaving just the label, and booleans print as True or False.
                var builder = new StringBuilder();

                builder.Append("PolicyURL               = ");
                builder.Append(this.PolicyURL);
                builder.Append("\r\n ");

                builder.Append("PolicyFilePath          = ");
                builder.Append(this.PolicyFilePath);
                builder.Append("\r\n ");

                builder.Append("MemoryCacheIsEnabled    = ");
                builder.Append(this.MemoryCacheIsEnabled);
                builder.Append("\r\n ");

                builder.Append("FileCachePath           = ");
                builder.Append(this.FileCachePath);
                builder.Append("\r\n ");

                builder.Append("ClientIdDeviceName      = ");
                builder.Append(this.ClientIdDeviceName);
                builder.Append("\r\n ");

                builder.Append("ClientIdDeviceVersion   = ");
                builder.Append(this.ClientIdDeviceVersion);
                builder.Append("\r\n ");

                builder.Append("ClientIdOSName          = ");
                builder.Append(this.ClientIdOSName);
                builder.Append("\r\n ");

                builder.Append("ClientIdOSVersion       = ");
                builder.Append(this.ClientIdOSVersion);
                builder.Append("\r\n ");

                builder.Append("ClientIdProductName     = ");
                builder.Append(this.ClientIdProductName);
                builder.Append("\r\n ");

                builder.Append("ClientIdProductVersion  = ");
                builder.Append(this.ClientIdProductVersion);
                builder.Append("\r\n ");

                builder.Append("ShortFPEIsAllowed       = ");
                builder.Append(this.ShortFPEIsAllowed);
                builder.Append("\r\n ");

                builder.Append("NonHardwareRNGIsAllowed = ");
                builder.Append(this.NonHardwareRNGIsAllowed);
                builder.Append("\r\n ");

                return builder.ToString();
            }

            /// <summary>
            /// Sets the location of the policy server.
            /// If the Builder is
            /// built without a policy, a VeException will be thrown.
            /// </summary>
            /// <param name="url">Policy server URL.</param>
            /// <returns>This Builder instance populated with appropriate fields.</returns>
            public Builder SetPolicyURL(String url)
            {
                // Clearing the file path means the last policy setter called wins:
                // SetPolicyFilePath followed by SetPolicyURL leaves only the URL. Passing null
                // clears both sources, and Validate then rejects the builder at Build time.
                this.PolicyURL = url;
                this.PolicyFilePath = null;

                return this;
            }

            /// <summary>
            /// Sets the file path of the policy file.
            /// If the Builder is built without a policy, a VeException will be thrown.
            /// </summary>
            /// <param name="path">Policy file path.</param>
            /// <returns>This Builder instance populated with appropriate fields.</returns>
            public Builder SetPolicyFilePath(String path)
            {
                // Works like SetPolicyURL in reverse, clearing the URL so only the file path
                // remains. An empty path still passes Validate, which checks only for null.
                this.PolicyURL = null;
                this.PolicyFilePath = path;

                return this;
            }

            /// <summary>
            /// Allow or disallow use of cached policy information from memory.
            /// </summary>
            /// <param name="value">If true, enables the memory cache.  If false, disables the memory cache.</param>
            /// <returns>This Builder instance populated with appropriate fields.</returns>
            public Builder EnableMemoryCache(bool value)
            {
                // Stored as a bool and converted to 1 or 0 when a context is built.
                this.MemoryCacheIsEnabled = value;

                return this;
            }

            /// <summary>
            /// Sets the path to write policy information cached in a file.
            /// </summary>
            /// <param name="path">The path of the file to write the policy information to.</param>
            /// <returns>This Builder instance populated with appropriate fields.</returns>
            public Builder SetFileCachePath(String path)
            {
                // No check is made here; a null path reaches the native call as null.
                this.FileCachePath = path;

                return this;
            }

            /// <summary>
            /// Sets the SecureData application ID device name and version fields.
            /// These fields are included in requests sent to the policy server.
            /// </summary>
            /// <param name="name">Device name.</param>
            /// <param name="version">Device version.</param>
            /// <returns>This Builder instance populated with appropriate fields.</returns>
            public Builder SetClientIdDevice(String name, String version)
            {
                // Only the name must be non-empty. A null version passes both the length and
                // character checks, which skip null. All checks run before either field is
                // assigned, so a rejected call leaves the previous device values in place.
                Utilities.EnsureNotNullOrEmpty(name, "name");

                // Name and version are reported with the same field label, so an error does not
                // say which of the two was too long. For example, a 129-character name throws,
                // while 128 characters pass.
                ValidateFieldLength(name, "device");
                ValidateFieldLength(version, "device");

                // Every character must lie in printable ASCII, from space to tilde. A tab, a
                // newline or an accented letter throws.
                ValidateFieldString(name, "device");
                ValidateFieldString(version, "device");

                this.ClientIdDeviceName = name;
                this.ClientIdDeviceVersion = version;

                return this;
            }

            /// <summary>
            /// Sets the SecureData application ID operating system fields.
            /// These fields are included in requests sent to the policy server.
            /// </summary>
            /// <param name="name">Operating system name.</param>
            /// <param name="version">Operating system version.</param>
            /// <returns>This Builder instance populated with appropriate fields.</returns>
            public Builder SetClientIdOS(String name, String version)
            {
                // Same sequence as SetClientIdDevice: the name is required, both values are
                // checked before either is stored, and error messages use the OS label.
                Utilities.EnsureNotNullOrEmpty(name, "name");

                ValidateFieldLength(name, "OS");
                ValidateFieldLength(version, "OS");

                ValidateFieldString(name, "OS");
                ValidateFieldString(version, "OS");

                this.ClientIdOSName = name;
                this.ClientIdOSVersion = version;

                return this;
            }

            /// <summary>
            /// Sets the SecureData application ID product name and version fields.
            /// These fields are included in requests sent to the policy server.
            /// </summary>
            /// <param name="name">Product name.</param>
            /// <param name="version">Product version.</param>
            /// <returns>This Builder instance populated with appropriate fields.</returns>
            public Builder SetClientIdProduct(String name, String version)
            {
                Utilities.EnsureNotNullOrEmpty(name, "name");

                ValidateFieldLength(name, "product");
                ValidateFieldLength(version, "product");

                // Product values use the stricter product pattern, which allows no spaces. For
                // example, a version of "1.2 beta" throws, while "1.2-beta" passes.
                ValidateProductFieldString(name);
                ValidateProductFieldString(version);

                this.ClientIdProductName = name;
                this.ClientIdProductVersion = version;

                return this;
            }

            /// <summary>
            /// Allow use of short FPE formats.
            /// </summary>
            /// <param name="value">If true, use of short FPE formats is allowed.  If false,
            ///                     exceptions will be thrown when using short FPE formats.</param>
            /// <returns>This Builder instance populated with appropriate fields.</returns>
            public Builder AllowShortFPE(bool value)
            {
                // Reaches the native create call as 1 or 0. Changing it after Build does not
                // affect contexts already built, because each holds its own copy.
                this.ShortFPEIsAllowed = value;

                return this;
            }

            /// <summary>
            /// Stores the flag that becomes the last numeric option of the native create call; it
            /// is false by default. Like every setter, it returns this for chaining and affects
            /// only contexts built afterwards.
            /// </summary>
            public Builder AllowNonHardwareRNG(bool value)
            {
                this.NonHardwareRNGIsAllowed = value;

                return this;
            }

            /// <summary>
            /// This method checks if the specified SecureData ClientID product string contains
            /// a valid SecureData ClientID string. Null arguments are considered valid inputs and
            /// will not cause a ClientID violation exception.
            /// </summary>
            /// <param name="s">The string to check if it violates ClientID constraints.</param>
            /// <exception cref="VeException">if the specified string violates ClientID constraints.</exception>
            internal void ValidateProductFieldString(String s)
            {
                // Allows ASCII letters, digits, period, parentheses, braces, square brackets,
                // hyphen and underscore. The star lets an empty string pass, and \z, unlike $,
                // rejects a trailing newline. For example, "Build_2.1" passes, while "v 2" fails
                // on the space.
                if (s != null && !Regex.IsMatch(s, "^[A-Za-z0-9.(){}\\[\\]\\-_]*\\z"))
                {
                    throw new VeException(ErrorStrings.ClientIdProductFieldViolatedCharConstraints);
                }
            }

            /// <summary>
            /// This method checks if the specified SecureData ClientID string contains
            /// a valid SecureData ClientID string.  Null arguments are considered valid inputs and will not cause
            /// a ClientID violation exception.
            /// </summary>
            /// <param name="s">The string to check if it violates ClientID constraints.</param>
            /// <param name="field">The ClientID field the string is associated with.</param>
            /// <exception cref="VeException">if the specified string violates ClientID constraints.</exception>
            internal void ValidateFieldString(String s, String field)
            {
                // The range from space to tilde covers printable ASCII including the space, so
                // "Windows Server" passes but a value containing a tab fails. \z again rejects a
                // trailing newline that $ would allow.
                if (s != null && !Regex.IsMatch(s, "^[ -~]*\\z"))
                {
                    throw new VeException(String.Format(ErrorStrings.ClientIdFieldViolatedCharConstraints, field));
                }
            }

            /// <summary>
            /// This method checks if the specified SecureData ClientID string is within the length constraints.
            /// </summary>
            /// <param name="s">The string to check if it violates ClientID length constraints.</param>
            /// <param name="field">The ClientID field the string is associated with.</param>
            /// <exception cref="VeException">if the specified string violates ClientID length constraints.</exception>
            private void ValidateFieldLength(String s, String field)
            {
                // The limit counts UTF-16 code units, as Length does, not bytes. Null is skipped,
                // so an optional version never fails here.
                if (s != null && s.Length > Builder.MAX_FIELD_STRING_LENGTH)
                {
                    throw new VeException(String.Format(ErrorStrings.ClientIdFieldViolatedLengthConstraints, field, MAX_FIELD_STRING_LENGTH));
                }
            }

            /// <summary>
            /// Ensures the builder object is in a valid state to be built.
            /// </summary>
            /// <exception cref="VeException">If the builder object is not valid to be built.</exception>
            internal void Validate() 
            {
                // Only null counts as missing. Each policy setter clears the other source, so
                // after any setter call at most one of the two is non-null.
                if (this.PolicyURL == null && this.PolicyFilePath == null) {
                    throw new VeException(ErrorStrings.PolicyIsRequired);
                }
            }

            /// <summary>
            /// Initializes a Builder with no parameters.
            /// </summary>
            public Builder()
            {
                // Do nothing.
            }

            /// <summary>
            /// Builds a LibraryContext using the provided parameters.
            /// </summary>
            /// <returns>A LibraryContext instance.</returns>
            public LibraryContext Build()
            {
                // The constructor copies this builder, so the same builder can be changed and
                // built again to create another, independent context.
                return new LibraryContext(this);
            }

            /// <summary>
            /// Returns a boolean value that indicates whether the <paramref name="other" /> parameter is
            /// equal to the current <see cref="Builder" />.
            /// </summary>
            /// <param name="other">An object to compare with this object.</param>
            /// <returns><code>true</code> if the current object is equal to the <paramref name="other" /> parameter; otherwise, <code>false</code>.</returns>
            public bool Equals(Builder other)
            {
                if (other == null)
                {
                    return false;
                }

                // Compares every setting but not NativeLibraryContext, so a caller's builder
                // equals the copy held inside a context built from it. GetHashCode also leaves out
                // the handle, which keeps the two consistent.
                return
                    this.MemoryCacheIsEnabled == other.MemoryCacheIsEnabled &&
                    this.ShortFPEIsAllowed == other.ShortFPEIsAllowed &&
                    this.NonHardwareRNGIsAllowed == other.NonHardwareRNGIsAllowed &&
                    Utilities.IsEqual(this.ClientIdDeviceName, other.ClientIdDeviceName) &&
                    Utilities.IsEqual(this.ClientIdDeviceVersion, other.ClientIdDeviceVersion) &&
                    Utilities.IsEqual(this.ClientIdOSName, other.ClientIdOSName) &&
                    Utilities.IsEqual(this.ClientIdOSVersion, other.ClientIdOSVersion) &&
                    Utilities.IsEqual(this.ClientIdProductName, other.ClientIdProductName) &&
                    Utilities.IsEqual(this.ClientIdProductVersion, other.ClientIdProductVersion) &&
                    Utilities.IsEqual(this.FileCachePath, other.FileCachePath) && 
                    Utilities.IsEqual(this.PolicyFilePath, other.PolicyFilePath) && 
                    Utilities.IsEqual(this.PolicyURL, other.PolicyURL);
            }

            /// <summary>
            /// Determines whether the specified <see cref="Object" /> is equal to this instance.
            /// </summary>
            /// <param name="obj">The <see cref="Object" /> to compare with this instance.</param>
            /// <returns><c>true</c> if the specified <see cref="Object" /> is equal to this instance; otherwise, <c>false</c>.</returns>
            public override bool Equals(Object obj)
            {
                // If parameter is null, return false.
                if (Object.ReferenceEquals(obj, null))
                {
                    return false;
                }

                // If parameter cannot be cast to Builder, return false.
                Builder builderObject = obj as Builder;
                // The object cast makes this a plain reference check; the result is null when obj
                // is some type other than Builder.
                if ((object)builderObject == null)
                {
                    return false;
                }

                // Return true if the fields match.
                return Equals(builderObject);
            }

            /// <summary>
            /// Returns a hash code for this object.
            /// </summary>
            /// <returns>A hash code for the current <see cref="System.Object" />.</returns>
            public override int GetHashCode()
            {
                int hashCode = 0;

                // Folds the twelve settings in a fixed order with a multiplier of 33, treating
                // null strings as 0, and wraps on overflow in the default unchecked context. For
                // example, with every string null and the memory cache on, the hash of true (1) is
                // multiplied by 33 at each of the nine later steps. String hashes can differ
                // between runtimes, so the result is not suitable for storing.
                hashCode = this.PolicyURL == null ? 0 : this.PolicyURL.GetHashCode();
                hashCode = (hashCode * 33) + (this.PolicyFilePath == null ? 0 : this.PolicyFilePath.GetHashCode());
                hashCode = (hashCode * 33) + this.MemoryCacheIsEnabled.GetHashCode();
                hashCode = (hashCode * 33) + (this.FileCachePath == null ? 0 : this.FileCachePath.GetHashCode());
                hashCode = (hashCode * 33) + (this.ClientIdDeviceName == null ? 0 : this.ClientIdDeviceName.GetHashCode());
                hashCode = (hashCode * 33) + (this.ClientIdDeviceVersion == null ? 0 : this.ClientIdDeviceVersion.GetHashCode());
                hashCode = (hashCode * 33) + (this.ClientIdOSName == null ? 0 : this.ClientIdOSName.GetHashCode());
                hashCode = (hashCode * 33) + (this.ClientIdOSVersion == null ? 0 : this.ClientIdOSVersion.GetHashCode());
                hashCode = (hashCode * 33) + (this.ClientIdProductName == null ? 0 : this.ClientIdProductName.GetHashCode());
                hashCode = (hashCode * 33) + (this.ClientIdProductVersion == null ? 0 : this.ClientIdProductVersion.GetHashCode());
                hashCode = (hashCode * 33) + this.ShortFPEIsAllowed.GetHashCode();
                hashCode = (hashCode * 33) + this.NonHardwareRNGIsAllowed.GetHashCode();

                return hashCode;
            }
        }
    }
}
