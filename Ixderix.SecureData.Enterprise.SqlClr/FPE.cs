using System;
using System.Diagnostics;
using System.Text;

namespace Ixderix.SecureData.Enterprise.SqlClr
{
    /// <summary>
    /// The FPE object is used to encrypt and decrypt credit card numbers, social security numbers, and other types of Personally Identifiable Information (PII) using Format Preserving Encryption (FPE).
    /// Native FPE objects are taken from a pool and returned to it after each call.
    /// </summary>
    public class FPE : IDisposable
    {
        /// <summary>
        /// Builds <see cref="FPE"/> objects from a format, credentials and an optional identity.
        /// Credentials are given either as a shared secret or as a username and password.
        /// </summary>
        public class Builder : IEquatable<Builder>
        {
            internal string Identity;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string SharedSecret;
            internal string Username;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string Password;
            internal string Format;
            internal LibraryContext LibContext;

            /// <summary>
            /// Initializes an FPE builder object with required context to build an FPE object.
            /// </summary>
            /// <param name="library">A configured <see cref="LibraryContext"/> object that represents VeSDK context and configuration.</param>
            /// <param name="format">Template defining the format.</param>
            internal Builder(LibraryContext library, string format)
            {
                SetLibrary(library);
                if (format != null && Utilities.IsEmpty(format))
                {
                    // This should never happen since we don't let you set it to empty
                    throw new VeLogicError();
                }
                Format = format;
            }

            /// <summary>
            /// Sets the library context used to build the FPE object.
            /// </summary>
            /// <param name="library"></param>
            /// <exception cref="VeException"></exception>
            internal void SetLibrary(LibraryContext library)
            {
                if (library == null)
                {                
                    throw new VeException(
                        string.Format(
                            ErrorStrings.CannotBeNull,
                            "library"));
                }
                LibContext = library;
            }

            /// <summary>
            /// Copy constructor for FPE.Builder
            /// </summary>
            /// <param name="other"></param>
            public Builder(Builder other)
            {
                Format = other.Format;
                Identity = other.Identity;
                Password = other.Password; // sensitive
                SharedSecret = other.SharedSecret; // sensitive
                Username = other.Username;
                LibContext = other.LibContext;
            }

            /// <summary>
            /// Sets the shared secret used to authenticate while building the FPE object.
            /// Any username and password set before are cleared.
            /// </summary>
            /// <param name="sharedSecret">Pre-shared authentication secret.</param>
            /// <returns>This <see cref="Builder"/> object will be returned</returns>
            /// <exception cref="VeException">Thrown if any function parameter is null or empty.</exception>
            public Builder SetSharedSecret(string sharedSecret)
            {
                Utilities.EnsureNotNullOrEmpty(sharedSecret, "sharedSecret");
                SharedSecret = sharedSecret;
                Username = null;
                Password = null;
                return this;
            }

            /// <summary>
            /// Sets username and password used to authenticate and build the FPE object.
            /// Any shared secret set before is cleared.
            /// </summary>
            /// <param name="username">Username</param>
            /// <param name="password">Password</param>
            /// <returns>This <see cref="Builder"/> object will be returned</returns>
            /// <exception cref="VeException">Thrown if any function parameter is null or empty.</exception>
            public Builder SetUsernamePassword(string username, string password)
            {
                Utilities.EnsureNotNullOrEmpty(username, "username");
                Utilities.EnsureNotNullOrEmpty(password, "password");
                Username = username;
                Password = password;
                SharedSecret = null;
                return this;
            }

            /// <summary>
            /// Sets the identity used by the FPE object to protect and access data.
            /// </summary>
            /// <param name="identity">The identity to use.</param>
            /// <returns>This <see cref="Builder"/> object will be returned</returns>
            public Builder SetIdentity(string identity)
            {
                Identity = identity;
                return this;
            }

            /// <summary>
            /// Sets the format the FPE object is restricted to.
            /// </summary>
            /// <param name="format">Template defining the format.</param>
            /// <returns>This <see cref="Builder"/> object will be returned</returns>
            /// <exception cref="VeException">Thrown if the format is null or empty.</exception>
            public Builder SetFormat(string format)
            {
                Utilities.EnsureNotNullOrEmpty(format, "format");
                Format = format;
                return this;
            }

            /// <summary>
            /// Creates a FPE object based on the properties of this calling <see cref="Builder"/> object.
            /// </summary>
            /// <returns>Newly created FPE</returns>
            public FPE Build()
            {
                // We should not have to validate our managed code, however, the library is public and could be abused.
                try
                {
                    Validate();
                    return new FPE(this);
                }
                catch (SystemException e)
                {
                    throw new VeException(ErrorStrings.FailedToCallNativeMethod, e);
                }
            }

            /// <summary>
            /// Returns the String representation of this object
            /// </summary>
            /// <returns></returns>
            public override String ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Identity     = " + Identity);
                sb.AppendLine("Username     = " + Username);
                sb.AppendLine("Password     = " + Utilities.GetScrubbedData(Password));
                sb.AppendLine("SharedSecret = " + Utilities.GetScrubbedData(SharedSecret));
                sb.AppendLine("Format       = " + Format);
                return sb.ToString();
            }

            internal void Validate()
            {
                if (SharedSecret == null && Username == null)
                {
                    throw new VeException(ErrorStrings.MissingAuth);
                }
                if (Utilities.IsNull(Format))
                {
                    throw new VeException(ErrorStrings.FailedToSetFormat);
                }
                if (Utilities.IsEmpty(Format))
                {
                    // This should never happen since we don't let you set it to empty
                    throw new VeLogicError();
                }
            }

            public bool Equals(Builder other)
            {
                if (other == null)
                {
                    return false;
                }
                return (Utilities.IsEqual(Format, other.Format)
                    && Utilities.IsEqual(Identity, other.Identity)
                    && Utilities.IsEqual(SharedSecret, other.SharedSecret)
                    && Utilities.IsEqual(Username, other.Username)
                    && Utilities.IsEqual(Password, other.Password)
                    && LibContext.LibraryContextBuilder.Equals(other.LibContext.LibraryContextBuilder));
            }

            public override bool Equals(Object obj)
            {
                if (obj == null)
                {
                    return false;
                }
                Builder builderObject = obj as Builder;
                if (builderObject == null)
                {
                    return false;
                }
                return Equals(builderObject);
            }

            public override int GetHashCode()
            {
                int hash = 0;

                hash = (SharedSecret == null) ? 0 : SharedSecret.GetHashCode();
                hash = (hash * 33) + ((Username == null) ? 0 : Username.GetHashCode());
                hash = (hash * 33) + ((Password == null) ? 0 : Password.GetHashCode());
                hash = (hash * 33) + ((Identity == null) ? 0 : Identity.GetHashCode());
                hash = (hash * 33) + ((Format == null) ? 0 : Format.GetHashCode());

                hash = (hash * 33) + LibContext.LibraryContextBuilder.GetHashCode();

                return hash;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private FPEPool pool = new FPEPool();
        private FPE.Builder FPEBuilder;
        private const char separator = '\t';

        internal FPE(FPE.Builder b)
        {       
            FPEBuilder = new Builder(b);
        }

        internal String NativeProtect(String plaintext, uint keyNumber)
        {
            String ciphertext = null;
            String errmsg = null;
            IntPtr FPEObject = IntPtr.Zero;

            if (plaintext == null)
            {
                throw new VeException(
                    String.Format(
                        ErrorStrings.CannotBeNull,
                        "plaintext"));
            }
            if (plaintext.Length == 0)
            {
                return plaintext;
            }
            try
            {
                FPEObject = pool.AcquireProtect(FPEBuilder);
                int res = SimpleAPINative.Protect(FPEObject, plaintext, keyNumber, out ciphertext, out errmsg);
                if (res != FPEErrorCode.FPE_OK)
                {
                    throw new VeException(null, res, errmsg);
                }
            } 
            catch (SystemException e)
            {
                throw new VeException(ErrorStrings.FailedToCallNativeMethod, e);
            }
            finally
            {
                pool.ReleaseProtect(FPEObject);
            }

            return ciphertext;
        }

        /// <summary>
        /// Performs native protect of the passed plaintext with the current key.
        /// An empty plaintext is returned as it is.
        /// </summary>
        /// <param name="plaintext"></param>
        /// <returns></returns>
        public string Protect(String plaintext)
        {
            return NativeProtect(plaintext, 0);
        }

        /// <summary>
        /// Performs native protect over passed string array of values
        /// </summary>
        /// <param name="plaintexts"></param>
        /// <returns></returns>
        /// <exception cref="VeException">Thrown if any error happens during protection.</exception>
        public string[] ProtectDataRanges(String[] plaintexts)
        {
            String[] ciphertextArray = null;
            String res = null;
            String errmsg = null;
            IntPtr FPEObject = IntPtr.Zero;

            if (plaintexts == null)
            {
                throw new VeException(
                    String.Format(
                        ErrorStrings.CannotBeNull,
                        "plaintexts"));
            }
            if (plaintexts.Length < 2)
            {
                throw new VeException(ErrorStrings.InsufficientArgsForDataRanges);
            }

            try
            {
                String concatPlain = Utilities.Concat(plaintexts, FPE.separator);
                FPEObject = pool.AcquireProtect(FPEBuilder);
                int check = SimpleAPINative.ProtectDataRanges(
                    FPEObject,
                    concatPlain,
                    (uint)plaintexts.Length,
                    out res,
                    out errmsg);
                if (check != FPEErrorCode.FPE_OK)
                {
                    throw new VeException(errmsg);
                }
                ciphertextArray = res.Split(separator);
            } 
            catch (SystemException e)
            {
                throw new VeException(ErrorStrings.FailedToCallNativeMethod, e);
            }
            finally
            {
                pool.ReleaseProtect(FPEObject);
            }

            return ciphertextArray;
        }

        /// <summary>
        /// Performs native protect fixed mode using a designated key by number
        /// </summary>
        /// <param name="plaintext"></param>
        /// <param name="keyNumber"></param>
        /// <returns></returns>
        /// <exception cref="VeException">Thrown if any error happens during protection.</exception>
        public string ProtectWithKeyNumber(string plaintext, uint keyNumber)
        {
            if (keyNumber <= 0)
            {
                throw new VeException(
                    String.Format(
                     ErrorStrings.MustBeGreaterThanZero,
                     "keyNumber"));
            }
            return NativeProtect(plaintext, keyNumber);
        }

        /// <summary>
        /// Gets the key numbers available
        /// </summary>
        /// <exception cref="VeException">Thrown if any error happens when retrieving key numbers.</exception>
        public uint[] GetKeyNumbers()
        {
            IntPtr nativePtrToNumArray = IntPtr.Zero;
            uint numsCount = 0;
            uint[] retVal = null;
            IntPtr FPEObject = IntPtr.Zero;
            String errmsg = null;

            try
            {
                FPEObject = pool.AcquireProtect(FPEBuilder);
                int check =
                    SimpleAPINative.GetKeyNumbers(FPEObject, out nativePtrToNumArray, out numsCount, out errmsg);
                if (check != FPEErrorCode.FPE_OK)
                {
                    throw new VeException(null, check, errmsg);
                }
                retVal = Utilities.CLRUnsignedIntegerArrayFromNativeArray(nativePtrToNumArray, numsCount);
            }
            catch (SystemException e)
            {
                throw new VeException(ErrorStrings.FailedToCallNativeMethod, e);
            }
            finally
            {
                pool.ReleaseProtect(FPEObject);
            }
            return retVal;
        }

        /// <summary>
        /// Get most recent key number
        /// </summary>
        /// <returns></returns>
        /// <exception cref="VeException">Thrown if any error happens when retrieving the key number.</exception>
        public uint GetCurrentKeyNumber()
        {
            uint keyNumber = 0;
            String errmsg = null;
            IntPtr FPEObject = IntPtr.Zero;

            try
            {
                FPEObject = pool.AcquireProtect(FPEBuilder);
                int check = SimpleAPINative.GetCurrentKeyNumber(FPEObject, out keyNumber, out errmsg);
                if (check != FPEErrorCode.FPE_OK)
                {
                    throw new VeException(null, check, errmsg);
                }
            } 
            catch (SystemException e)
            {
                throw new VeException(ErrorStrings.FailedToCallNativeMethod, e);
            }
            finally
            {
                pool.ReleaseProtect(FPEObject);
            }
            return keyNumber;
        }

        /// <summary>
        /// Performs access call, returning the plaintext of the passed ciphertext.
        /// An empty ciphertext is returned as it is.
        /// </summary>
        /// <param name="ciphertext"></param>
        /// <returns>String in plaintext.</returns>
        /// <exception cref="VeException">Thrown if any error happens during access operation.</exception>
        public String Access(String ciphertext)
        {
            String plaintext = null;
            String errmsg = null;
            IntPtr FPEObject = IntPtr.Zero;
            if (ciphertext == null)
            {
                throw new VeException(
                    String.Format(
                        ErrorStrings.CannotBeNull,
                        "ciphertext"));
            }
            if (ciphertext.Length == 0)
            {
                return ciphertext;
            }
            try
            {
                FPEObject = pool.AcquireAccess(FPEBuilder);
                int check = SimpleAPINative.Access(FPEObject, ciphertext, out plaintext, out errmsg);

                if (check != FPEErrorCode.FPE_OK)
                {
                    throw new VeException(null, check, errmsg);
                }
            } 
            catch (SystemException e)
            {
                throw new VeException(ErrorStrings.FailedToCallNativeMethod, e);
            }
            finally
            {
                pool.ReleaseAccess(FPEObject);
            }
            return plaintext;
        }

        /// <summary>
        /// Access call over String array
        /// </summary>
        /// <param name="ciphertexts"></param>
        /// <returns>String array in plaintexts.</returns>
        /// <exception cref="VeException">Thrown if any error happens during access operation.</exception>
        public string[] AccessDataRanges(String[] ciphertexts)
        {
            String[] plaintextArray = null;
            String res = null;
            IntPtr FPEObject = IntPtr.Zero;
            String errmsg = null;
            if (ciphertexts == null)
            {
                throw new VeException(
                    String.Format(
                        ErrorStrings.CannotBeNull,
                        "ciphertexts"));
            }
            if (ciphertexts.Length < 2)
            {
                throw new VeException(ErrorStrings.InsufficientArgsForDataRanges);
            }
            try
            {
                String concatCipher = Utilities.Concat(ciphertexts, FPE.separator);
                FPEObject = pool.AcquireAccess(FPEBuilder);
                int check = SimpleAPINative.AccessDataRanges(
                    FPEObject,
                    concatCipher,
                    (uint)ciphertexts.Length,
                    out res,
                    out errmsg);

                if (check != FPEErrorCode.FPE_OK)
                {
                    throw new VeException(errmsg);
                }
            } 
            catch (SystemException e)
            {
                throw new VeException(ErrorStrings.FailedToCallNativeMethod, e);
            }
            finally
            {
                pool.ReleaseAccess(FPEObject);
            }
            plaintextArray = res.Split(separator);

            return plaintextArray;
        }

        /// <summary>
        /// Gets the identity used to create the FPE instance from the sdk
        /// </summary>
        /// <returns></returns>
        /// <exception cref="VeException">Thrown if any error happens when retrieving identity.</exception>
        public String GetFullIdentity()
        {
            String identity = null;
            String errmsg = null;
            IntPtr FPEObject = IntPtr.Zero;

            try
            {
                FPEObject = pool.AcquireProtect(FPEBuilder);
                int check = SimpleAPINative.GetFullIdentity(FPEObject, out identity, out errmsg);
                if (check != FPEErrorCode.FPE_OK)
                {
                    throw new VeException(null, check, errmsg);
                }
            } 
            catch (SystemException e)
            {
                throw new VeException(ErrorStrings.FailedToCallNativeMethod, e);
            }
            finally
            {
                pool.ReleaseProtect(FPEObject);
            }
            return identity;
        }

        /// <summary>
        /// Releases FPE object pools, freeing memory.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            catch (AccessViolationException e)
            {
                throw new VeException(ErrorStrings.OutOfSequenceDispose, e);
            }
        }

        /// <summary>
        /// Releases the resources associated with this instance of <see cref="FPE"/>.
        /// </summary>
        /// <param name="disposing">True to release the pooled native FPE objects.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && pool != null)
            {
                pool.RemoveAll();
            }
        }

        public override string ToString() 
        {
            return FPEBuilder.ToString();
        }
    }
}
