/*
 * Keeps one shared cache of built FPE objects, keyed by the configured library builder, in a
 * static dictionary guarded by a single lock. GetFPEObject and RemoveFPEObject configure a builder
 * the same way from format, identity and credentials, so equal inputs find the same entry; lookups
 * rely on the Builder type's own equality. GetFPEObject builds and wraps an object only on a cache
 * miss and creates the dictionary lazily. RemoveFPEObject disposes one entry, and RemoveAll
 * disposes every entry and sets the dictionary to null, so the next GetFPEObject starts a new
 * cache.
 */
using Ixderix.SecureData.Enterprise.SqlClr;
using System.Collections.Generic;

namespace IxderixSQLCLRWrapper
{
  public class FPEFactory
  {
    public static string RemoveFPEObject(string format, string identity, string sharedSecret, string username, string userpassword, LibraryContext library)
    {
      string     returnValue = "Passed";

      try
      {
        Ixderix.SecureData.Enterprise.SqlClr.FPE.Builder  myBuilder = library.GetFPEBuilder(format).SetIdentity(identity);

        // Username with password wins; username with only a shared secret sends the secret as the
        // password; a shared secret alone is set as such; with none of these no credentials are
        // set. Empty strings count as missing.
        if (Utility.NotNull(username) && Utility.NotNull(userpassword))
        {
          myBuilder.SetUsernamePassword(username, userpassword);
        }
        else if (Utility.NotNull(username) && Utility.NotNull(sharedSecret))
        {
          myBuilder.SetUsernamePassword(username, sharedSecret);
        }
        else if (Utility.NotNull(sharedSecret))
        {
          myBuilder.SetSharedSecret(sharedSecret);
        }

        lock (syncLock)
        {
          // The dictionary is null before the first GetFPEObject and after RemoveAll, so this
          // check avoids a NullReferenceException.
          if (dictionary != null && dictionary.ContainsKey(myBuilder))
          {
            // The entry is disposed before removal; once the entry is removed, the cache no longer
            // holds a reference to dispose later.
            dictionary[myBuilder].FormatPreservingEncryption.Dispose();
            dictionary.Remove(myBuilder);
          }
        }
      }
      catch (Ixderix.SecureData.Enterprise.SqlClr.VeException ex)
      {
        throw ex;
      }
      catch (System.Exception ex)
      {
        throw ex;
      }

      // "Passed" is returned whenever nothing throws, including when no entry matched.
      return returnValue;
    }

    public static Ixderix.SecureData.Enterprise.SqlClr.FPE GetFPEObject(string format, string identity, string sharedSecret, string username, string userpassword, LibraryContext library)
    {
      Ixderix.SecureData.Enterprise.SqlClr.FPE.Builder myBuilder;
      Ixderix.SecureData.Enterprise.SqlClr.FPE         myFormatPreserving;
      
      try
      {
        myBuilder = library.GetFPEBuilder(format);
        myBuilder.SetIdentity(identity);

        // Must use the same credential order as RemoveFPEObject, or the two methods would build
        // different keys for the same inputs.
        if (Utility.NotNull(username) && Utility.NotNull(userpassword))
        {
          myBuilder.SetUsernamePassword(username, userpassword);
        }
        else if (Utility.NotNull(username) && Utility.NotNull(sharedSecret))
        {
          myBuilder.SetUsernamePassword(username, sharedSecret);
        }
        else if (Utility.NotNull(sharedSecret))
        {
          myBuilder.SetSharedSecret(sharedSecret);
        }

        lock (syncLock)
        {
          if (dictionary != null && dictionary.ContainsKey(myBuilder))
          {
            myFormatPreserving = dictionary[myBuilder].FormatPreservingEncryption;
          }
          else
          {
            if (dictionary == null)
            {
              dictionary = new Dictionary<Ixderix.SecureData.Enterprise.SqlClr.FPE.Builder, SafeFormatPreservingEncryption>();
            }
            // Build runs inside the lock, so two callers with equal builders cannot both build and
            // add; the second one finds the first one's entry.
            SafeFormatPreservingEncryption handle = new SafeFormatPreservingEncryption(myBuilder.Build());

            dictionary.Add(myBuilder, handle);

            myFormatPreserving = dictionary[myBuilder].FormatPreservingEncryption;
          }
        }
      }
      catch (Ixderix.SecureData.Enterprise.SqlClr.VeException ex)
      {
        throw ex;
      }
      catch (System.Exception ex)
      {
        throw ex;
      }

      return myFormatPreserving;
    }

    public static void RemoveAll()
    {
      try
      {
        lock (syncLock)
        {
          if (dictionary != null)
          {
            ICollection<Ixderix.SecureData.Enterprise.SqlClr.FPE.Builder> keys = dictionary.Keys;

            // Entries are only disposed while the keys are enumerated; the dictionary is cleared
            // after the loop because changing it during enumeration throws.
            foreach (Ixderix.SecureData.Enterprise.SqlClr.FPE.Builder key in keys)
            {
              dictionary[key].FormatPreservingEncryption.Dispose();
            }
            dictionary.Clear();
            dictionary = null;
          }
        }
      }
      catch (Ixderix.SecureData.Enterprise.SqlClr.VeException ex)
      {
        throw ex;
      }
      catch (System.Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Returns 0 when the cache was never created or after RemoveAll.
    /// </summary>
    public static int getFPEObjectCount()
    {
      int returnValue = 0;
      if (dictionary != null) returnValue = dictionary.Count;

      return returnValue;
    }

    /// <summary>
    /// Null until the first GetFPEObject and reset to null by RemoveAll.
    /// </summary>
    private static Dictionary<Ixderix.SecureData.Enterprise.SqlClr.FPE.Builder, SafeFormatPreservingEncryption> dictionary;
    private static readonly object syncLock = new object();
  }
}
