using System;
using Ixderix.SecureData.Enterprise.SqlClr;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using static IxderixSQLCLRWrapper.Utility;

namespace IxderixSQLCLRWrapper
{
    public class IxderixSQLCLRWrapper
    {
        #region "Variables"
        private static SafeLibraryContext libCtx;
        private static string KeyStoreFileName = @"D:\sql\app\ixderix\GARVETRA.store";
        private static Dictionary<string, MyCryptoKey> LocalKeyStore;
        private static Dictionary<string, SafeLibraryContext> LocalLibraryKeyStore;
        private static ConcurrentDictionary<string, SafeFormatPreservingEncryption> LocalFPEKeyStore;
        private static object syncLock = new object();
        #endregion

        #region "Safe functions"
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString GetKeyStoreFileName()
        {
            return KeyStoreFileName;
        }
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString Encrypt(string format, string plaintext, string keyname)
        {
            if (Utility.IsEmptyOrNull(plaintext))
                return plaintext;
            string cipher = "";
            StringBuilder sb = new StringBuilder();
            try
            {
                if (LocalFPEKeyStore != null && LocalFPEKeyStore.ContainsKey(keyname + format))
                {
                    return LocalFPEKeyStore[keyname + format].FormatPreservingEncryption.Protect(plaintext);//This way the cast happens automatically it will return a sql string
                }
                else
                {                    
                    if (LocalLibraryKeyStore == null || LocalKeyStore == null)
                    {
                        sb.AppendLine("Loading Library");
                        string returnString = IxderixSQLCLRWrapper.GetLibrary(keyname);
                        if (returnString != "Passed.")
                            return returnString;
                    }
                    if (!LocalLibraryKeyStore.ContainsKey(keyname))
                    {
                        sb.AppendLine("Loading Library no key found");
                        string returnString = IxderixSQLCLRWrapper.GetLibrary(keyname);
                        if (returnString != "Passed.")
                            return returnString;
                        else if (!LocalLibraryKeyStore.ContainsKey(keyname))
                            return "Key name not in keystore, try reloading the keystore i.e. SELECT dbo.ReloadKeyStore()";
                    }
                    Ixderix.SecureData.Enterprise.SqlClr.FPE.Builder fpeBuilder = LocalLibraryKeyStore[keyname].MyLibraryContext.GetFPEBuilder(format);
                    fpeBuilder.SetIdentity(LocalKeyStore[keyname].Identifier);
                    fpeBuilder.SetUsernamePassword(LocalKeyStore[keyname].UserName, LocalKeyStore[keyname].Password);
                    sb.AppendLine("Keyname:" + keyname);
                    sb.AppendLine("Identifier:" + LocalKeyStore[keyname].Identifier);
                    sb.AppendLine("UserName:" + LocalKeyStore[keyname].UserName);
                    SafeFormatPreservingEncryption formatPreservingEncryption = new SafeFormatPreservingEncryption(fpeBuilder.Build());
                    lock (syncLock)//Done at the end because build could possible fail or return null if one of the properties are missing.
                    {
                        if (LocalFPEKeyStore == null)
                            LocalFPEKeyStore = new ConcurrentDictionary<string, SafeFormatPreservingEncryption>();
                        sb.AppendLine("Added to LocalFPEKeyStore.. ");
                        if (!LocalFPEKeyStore.TryAdd(keyname + format, formatPreservingEncryption))
                            formatPreservingEncryption.Dispose();//Another query cached one first
                    }
                }
                sb.AppendLine("Attempting encryption...");
                cipher = LocalFPEKeyStore[keyname + format].FormatPreservingEncryption.Protect(plaintext);
            }
            catch (Ixderix.SecureData.Enterprise.SqlClr.VeException ex)
            {
                String Message = "Failed protecting data :" + ex.DetailedMessage;
                if (ex.InnerException != null)
                    Message += ex.InnerException.Message;
                if (LocalFPEKeyStore != null && LocalFPEKeyStore.ContainsKey(keyname + format))
                {
                    LocalFPEKeyStore[keyname + format].FormatPreservingEncryption.Dispose();
                    LocalFPEKeyStore.TryRemove(keyname + format, out _);
                }
                return Message + sb.ToString();
            }
            catch (Exception ex)
            {
                String Message = "Failed protecting data :" + ex.Message;
                if (ex.InnerException != null)
                    Message += ex.InnerException.Message;
                return Message + sb.ToString();
            }
            return cipher;
        }
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString Decrypt(string format, string ciphertext, string keyname)
        {
            if (Utility.IsEmptyOrNull(ciphertext))
                return ciphertext;
            string plaintext = "";
            StringBuilder sb = new StringBuilder();
            try
            {
                if (LocalFPEKeyStore != null && LocalFPEKeyStore.ContainsKey(keyname + format))
                {
                    return LocalFPEKeyStore[keyname + format].FormatPreservingEncryption.Access(ciphertext);
                }
                else
                {
                    if (LocalKeyStore == null || LocalLibraryKeyStore == null)
                    {
                        sb.AppendLine("Loading LocalKeyStore");
                        string returnString = IxderixSQLCLRWrapper.GetLibrary(keyname);
                        if (returnString != "Passed.")
                            return returnString;
                    }
                    if (!LocalLibraryKeyStore.ContainsKey(keyname))
                    {
                        sb.AppendLine("Loading LocalKeyStore keyname not found");
                        string returnString = IxderixSQLCLRWrapper.GetLibrary(keyname);
                        if (returnString != "Passed.")
                            return returnString;
                        else if (!LocalLibraryKeyStore.ContainsKey(keyname))
                            return "Key name not in keystore, try reloading the keystore i.e. SELECT dbo.ReloadKeyStore()";
                    }
                    Ixderix.SecureData.Enterprise.SqlClr.FPE.Builder fpeBuilder = LocalLibraryKeyStore[keyname].MyLibraryContext.GetFPEBuilder(format);
                    sb.AppendLine("Keyname:" + keyname);
                    sb.AppendLine("Identifier:" + LocalKeyStore[keyname].Identifier);
                    sb.AppendLine("UserName:" + LocalKeyStore[keyname].UserName);
                    fpeBuilder.SetIdentity(LocalKeyStore[keyname].Identifier);
                    fpeBuilder.SetUsernamePassword(LocalKeyStore[keyname].UserName, LocalKeyStore[keyname].Password);
                    SafeFormatPreservingEncryption formatPreservingEncryption = new SafeFormatPreservingEncryption(fpeBuilder.Build());
                    lock (syncLock)//Done at the end because build could possible fail or return null if one of the properties are missing.
                    {
                        if (LocalFPEKeyStore == null)
                            LocalFPEKeyStore = new ConcurrentDictionary<string, SafeFormatPreservingEncryption>();
                        sb.AppendLine("Adding FPE to Dictionary");
                        if (!LocalFPEKeyStore.TryAdd(keyname + format, formatPreservingEncryption))
                            formatPreservingEncryption.Dispose();//Another query cached one first
                    }
                }
                sb.AppendLine("Attempting to decrypt...");
                plaintext = LocalFPEKeyStore[keyname + format].FormatPreservingEncryption.Access(ciphertext);
            }
            catch (Ixderix.SecureData.Enterprise.SqlClr.VeException ex)
            {
                String Message ="Failed accessing data :" +ex.DetailedMessage;
                if (ex.InnerException != null)
                    Message += ex.InnerException.Message;
                if (LocalFPEKeyStore != null && LocalFPEKeyStore.ContainsKey(keyname + format))
                {
                    LocalFPEKeyStore[keyname + format].FormatPreservingEncryption.Dispose();
                    LocalFPEKeyStore.TryRemove(keyname + format, out _);
                }
                return Message + sb.ToString();
            }
            catch (Exception ex)
            {
                String Message = "Failed accessing data :" + ex.Message;
                if (ex.InnerException != null)
                    Message += ex.InnerException.Message;
                return Message+sb.ToString();
            }
            return plaintext;
        }
        #endregion 
        #region "Do not save these into database"
        private static void DisposeFPEKeyStore()
        {
            if (LocalFPEKeyStore != null)
            {
                foreach (string key in LocalFPEKeyStore.Keys)
                {
                    LocalFPEKeyStore[key].Dispose();
                }
                LocalFPEKeyStore.Clear();
            }
        }
        public static String GetLibrary(String keyname)
        {
            return IxderixSQLCLRWrapper.LoadKeyStore(keyname);
        }
        public static String LoadKeyStore(String keyname)
        {

            String Message = "Passed.";
            try
            {
                if (LocalKeyStore == null)
                {
                    MyFileCryptoKey fileKeyStore = MyFileCryptoKey.ReadKeyStore(KeyStoreFileName);
                    LocalKeyStore = new Dictionary<string, MyCryptoKey>();
                    lock (syncLock)
                    {
                        for (int x = 0; x < fileKeyStore.KeyStore.Count; x++)
                        {
                            LocalKeyStore.Add(fileKeyStore.KeyStore[x].KeyName,fileKeyStore.KeyStore[x]);
                        }
                    }
                }
                if (!LocalKeyStore.ContainsKey(keyname))
                    return "Key name not in keystore, try reloading the keystore i.e. SELECT dbo.ReloadKeyStore()";

                if (LocalLibraryKeyStore == null)
                {
                    LocalLibraryKeyStore = new Dictionary<string, SafeLibraryContext>();                    
                }//need to make sure Library key store count matches Storekeystore
                if (LocalLibraryKeyStore.Count != LocalKeyStore.Count)
                {
                        lock (syncLock)
                        {
                            DisposeFPEKeyStore();//The cached FPE objects go with the contexts they were built on
                            foreach (string key in LocalLibraryKeyStore.Keys)
                            {
                                LocalLibraryKeyStore[key].Dispose();
                            }
                            LocalLibraryKeyStore.Clear();
                            try
                            {
                                foreach (string key in LocalKeyStore.Keys)
                                {
                                    SafeLibraryContext safeLibraryContext = new SafeLibraryContext(new Ixderix.SecureData.Enterprise.SqlClr.LibraryContext.Builder().SetPolicyURL(LocalKeyStore[key].URL).SetFileCachePath(@"D:\sql\app\ixderix\cache").SetClientIdProduct("IxderixSQLCLRWrapper", "1").EnableMemoryCache(false).AllowShortFPE(true).Build());
                                    LocalLibraryKeyStore.Add(LocalKeyStore[key].KeyName, safeLibraryContext);
                                }
                            }
                            catch (Ixderix.SecureData.Enterprise.SqlClr.VeException ex)
                            {
                                Message = "Failed creating library Context:" + ex.DetailedMessage;
                                if (ex.InnerException != null)
                                    Message += ex.InnerException.Message;
                            }
                            catch (Exception ex)
                            {
                                Message = "Failed creating library Context:" + ex.Message;
                                if (ex.InnerException != null)
                                    Message += ex.InnerException.Message;
                            }
                        }
                    }                    
            }
            catch (Exception ex)
            {
                Message = "Failed Loading Key Store:" + ex.Message;
                if (ex.InnerException != null)
                    Message += ex.InnerException.Message;
            }
            return Message;
        }
        #endregion
        #region "Not supported publicly or not available"
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString ReloadKeyStore()
        {
            String Message = "Passed.";
            try
            {
                if (LocalKeyStore == null)
                {
                    LocalKeyStore = new Dictionary<string, MyCryptoKey>();
                }
                LocalKeyStore.Clear();                
                MyFileCryptoKey fileKeyStore = MyFileCryptoKey.ReadKeyStore(KeyStoreFileName);
                for (int x = 0; x < fileKeyStore.KeyStore.Count; x++)
                {
                    LocalKeyStore.Add(fileKeyStore.KeyStore[x].KeyName, fileKeyStore.KeyStore[x]);
                }
                if (LocalLibraryKeyStore == null)
                {
                    LocalLibraryKeyStore = new Dictionary<string, SafeLibraryContext>();
                }                               
                    lock (IxderixSQLCLRWrapper.syncLock)
                    {
                        DisposeFPEKeyStore();//The cached FPE objects go with the contexts they were built on
                        foreach (string key in LocalLibraryKeyStore.Keys)
                        {
                            LocalLibraryKeyStore[key].Dispose();
                        }
                        LocalLibraryKeyStore.Clear();
                        try
                        {
                            foreach (string key in LocalKeyStore.Keys)
                            {
                                SafeLibraryContext safeLibraryContext = new SafeLibraryContext(new Ixderix.SecureData.Enterprise.SqlClr.LibraryContext.Builder().SetPolicyURL(LocalKeyStore[key].URL).SetFileCachePath(@"D:\sql\app\ixderix\cache").SetClientIdProduct("IxderixSQLCLRWrapper", "1").EnableMemoryCache(false).AllowShortFPE(true).Build());
                                LocalLibraryKeyStore.Add(LocalKeyStore[key].KeyName, safeLibraryContext);
                                Message += "\t Added:" + LocalKeyStore[key].KeyName;
                            }
                        }
                        catch (Ixderix.SecureData.Enterprise.SqlClr.VeException ex)
                        {
                            Message = "Failed creating library Context:" + ex.DetailedMessage;
                            if (ex.InnerException != null)
                                Message += ex.InnerException.Message;
                        }
                        catch (Exception ex)
                        {
                            Message = "Failed creating library Context:" + ex.Message;
                            if (ex.InnerException != null)
                                Message += ex.InnerException.Message;
                        }
                    }
            }
            catch (Exception ex)
            {
                Message = "Failed Loading Key Store:" + ex.Message;
                if (ex.InnerException != null)
                    Message += ex.InnerException.Message;
            }
            return Message;
        }
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString VerifyLoaded()
        {
            string msg = "";
            if(LocalKeyStore!=null)
            {
                msg += " Keys in Keystore Loaded:" + LocalKeyStore.Count; 
                foreach(string key in LocalKeyStore.Keys)
                {
                    msg += " Key Name" + LocalKeyStore[key].KeyName;
                    msg += " Identifier" + LocalKeyStore[key].Identifier;
                    msg += " Username" + LocalKeyStore[key].UserName;
                    msg += " URL" + LocalKeyStore[key].URL;
                }             
            }
            if (LocalLibraryKeyStore != null)
            {
                msg += " Keys in Library Loaded:" + LocalLibraryKeyStore.Count;
            }
            if (LocalFPEKeyStore != null)
            {
                msg += " Keys in FPE Loaded:" + LocalFPEKeyStore.Count;
            }
            return msg;
        }
        /*********************************************************
         * Function to initialize the library context.  This must be 
         * called before calling protectFPE or accessFPE functions. 
         * Initializing will create objects that can a long time so 
         * this function should only be called once per session.  
         * Inputs:  All Strings. 
             policyURL - URL of the VDS and Gateway user allocation table.
                "HTTP://[GATWAY IP ADDRESS]/vfs/rest/uat/1/ curl
             fileCachePath – file path where you want policy data 
                saved for offline access i.e. C:\VeCache
             productId – product identifier.
             product version – version of your product.
             enableMemoryCache – true or false, true will preformat 
                a cache of output values for faster performance but uses memory.
             allowShortFPE – true or false.  !!USE CAUTION AND HAVE A 
                CONSULTANT REVIEW OUTPUT THIS COULD LEAD TO SECURITY ISSUES!!
                Does not affect text as they generally are more than 5 bytes. 
                Used to bypass 5 byte output restriction on DATE FORMATS and numeric fields. 
         * Output:  String - Passed on success or error message
        *********************************************************/
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString initLibraryContext(String policyURL, String fileCachePath, String productId,
        String productVersion, Boolean enableMemoryCache, Boolean allowShortFPE)
        {
            String returnString = "Passed.";
            LibraryContext.Builder builder = new LibraryContext.Builder();
            if (Utility.NotNull(policyURL))
                builder = builder.SetPolicyURL(policyURL);
            if (Utility.NotNull(fileCachePath))
                builder = builder.SetFileCachePath(fileCachePath);
            if (Utility.NotNull(productId))
                builder = builder.SetClientIdProduct(productId, productVersion);
            builder = builder.EnableMemoryCache(enableMemoryCache);
            builder = builder.AllowShortFPE(allowShortFPE);
            try
            {
                lock (IxderixSQLCLRWrapper.syncLock)
                {
                    if (libCtx == null)
                        libCtx = new SafeLibraryContext(builder.Build());
                    else
                    {
                        FPEFactory.RemoveAll();
                        libCtx.MyLibraryContext.Dispose();
                        libCtx = new SafeLibraryContext(builder.Build());
                    }
                }
            }
            catch (Ixderix.SecureData.Enterprise.SqlClr.VeException e)
            {
                returnString = "Failed initializing LibraryContext:" + e.DetailedMessage;
            }
            catch (Exception e)
            {
                returnString = "Failed initializing LibraryContext:" + e.Message;
            }
            return returnString;

        }
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString removeFPE(String format, String identity, String sharedSecret, 
		 String username, String userpassword){
		    String returnString = "Passed";
		    try{
				returnString = FPEFactory.RemoveFPEObject(format, identity, sharedSecret, username, 
						userpassword, IxderixSQLCLRWrapper.libCtx.MyLibraryContext);
            }
            catch (Ixderix.SecureData.Enterprise.SqlClr.VeException e){
                return "Failed removing FPE object :" + e.DetailedMessage;
            }
            catch (Exception e){
                return "Failed protecting data:" + e.Message;
            }
			return returnString;
        }
        /*********************************************************
         * Function to protect a given plaintext with a FPE format and 
         * key material.  FPE objects are constructed based on parameters
         * and the first call is expensive.  Recommend only destorying
         * the FPE objects at the end of a session.  Does not expect NULL values.
         * Inputs:  All Strings. 
             format –   FPE Format used for protection
             identity – Intial Identity Tweak unhexified in ISO-8859-1 
                encoding as defined by certificate policy. ONLY used for FPE CERTIFICATE key type.
             sharedSecret–   Shared secret string in ISO-8859-1 
                encoding as defined by certificate policy.  ONLY used for 
                FPE CERTIFICATE and FPE SHARED SECRET key types.
             username -   Username based on shared secret policy.  
                Generally email addresses, employee ids, etc. 
                ONLY USED for FPE SHARED SECRET key types.
             userpassword -   Password for username based on shared secret policy.  ONLY USED for FPE SHARED SECRET key type.
             plaintext – What you want to encrypt
         * Output:  protected FPE output for the given plaintext.  
                If run more than once it is always the same string.  Or error message
        *********************************************************/
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString protectFPE(String format, String identity, String sharedSecret, 
		    String username, String userpassword, String plaintext)
        {
			String returnString = "";
            Ixderix.SecureData.Enterprise.SqlClr.FPE FPEObject = null;
			try{
			    if (Utility.IsEmptyOrNull(plaintext))
					return plaintext;	
				
				FPEObject = FPEFactory.GetFPEObject(format, identity, sharedSecret, username, 
					userpassword, IxderixSQLCLRWrapper.libCtx.MyLibraryContext);
                if (FPEObject == null)
                    return "protectFPE: Failed protecting data,FPE object does not exisit for given input parameters";
                returnString = FPEObject.Protect(plaintext);
            }
            catch (Ixderix.SecureData.Enterprise.SqlClr.VeException e){
                return "Failed protecting data :" + e.DetailedMessage;
            }
            catch (Exception e){
                return "Failed protecting data:" + e.Message;
            }
			return returnString;
        }

        /*********************************************************
         * Function to access the plaintext of a ciphertext using 
         * a given FPE format and key material.  FPE objects are constructed based on parameters
         * and the first call is expensive.  Recommend only destorying
         * the FPE objects at the end of a session. Does not expect NULL values.
         * Inputs:  All Strings. 
            format –   FPE Format used for protection
            identity – Intial Identity Tweak unhexified in ISO-8859-1 
			   encoding as defined by certificate policy. ONLY used for FPE CERTIFICATE key type.
            sharedSecret–   Shared secret string in ISO-8859-1 
			   encoding as defined by certificate policy.  ONLY used for 
			   FPE CERTIFICATE and FPE SHARED SECRET key types.
            username -   Username based on shared secret policy.  
			   Generally email addresses, employee ids, etc. 
               ONLY USED for FPE SHARED SECRET key types.
            userpassword -   Password for username based on shared secret policy.  
							ONLY USED for FPE SHARED SECRET key type.
            ciphertext – Result from the protectFPE call.
         * Output:  accessFPEObject - accessed FPE output for retained plaintext.  
			If run more than once it is always the same string.  Or error message
        *********************************************************/
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString accessFPE(String format, String identity, String sharedSecret, 
		    String username, String userpassword, String ciphertext)
        {
            String plaintext = "";
			Ixderix.SecureData.Enterprise.SqlClr.FPE FPEObject = null;
			try{
			    
			    if (Utility.IsEmptyOrNull(ciphertext))
					return ciphertext;	
				
				FPEObject = FPEFactory.GetFPEObject(format, identity, sharedSecret, username, 
					userpassword, IxderixSQLCLRWrapper.libCtx.MyLibraryContext);
                if (FPEObject == null)
                    return "accessFPE: Failed accessing data,FPE object does not exisit for given input parameters";
                plaintext = FPEObject.Access(ciphertext);
            }
            catch (Ixderix.SecureData.Enterprise.SqlClr.VeException e){
                return "Failed accessing data :" + e.DetailedMessage;
            }
            catch (Exception e){
                return "Failed accessing data :" + e.Message;
            }
			return plaintext;
        }

        /*********************************************************
         * Function to dispose of all objects to allow them to be 
         * re-constructed.  Useful if testing different keys.
         * Inputs:  None
         * Outputs:  String - Passed on success or an error message
        *********************************************************/
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString Dispose()
        {
			SqlString returnString = "Passed.";
			try{
				lock(IxderixSQLCLRWrapper.syncLock){
					FPEFactory.RemoveAll();	
					if(libCtx != null){
						libCtx.Dispose();
						libCtx = null;
                    }
                    DisposeFPEKeyStore();
                    LocalFPEKeyStore = null;
                    if (LocalLibraryKeyStore != null)
                    {
                        foreach (string key in LocalLibraryKeyStore.Keys)
                        {
                            LocalLibraryKeyStore[key].MyLibraryContext.Dispose();
                        }
                        LocalLibraryKeyStore.Clear();
                        LocalLibraryKeyStore = null;
                    }
                    if (LocalKeyStore != null)
                    {
                        LocalKeyStore.Clear();
                        LocalKeyStore = null;
                    } 
                }
			}
            catch (Ixderix.SecureData.Enterprise.SqlClr.VeException e){
               return "Failed disposing objects:" + e.DetailedMessage;
            }
            catch (Exception e){
               return "Failed disposing objects:" + e.Message;
            }
			return returnString;	
        }
        /*********************************************************
         * Function to return the number of instances of FPE objects 
         * (format connected to user name, password and identity/shared secret)
         * Inputs:  None
         * Outputs:  int - count of FPE objects
        *********************************************************/
        [Microsoft.SqlServer.Server.SqlFunction]
        public static int getFPEObjectCount()
        {
                return FPEFactory.getFPEObjectCount();
        }

        /*********************************************************
         * Function to get the version of the Simple API DLL that is being used
         * Inputs:  None
         * Outputs:  String
        *********************************************************/
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString getSimpleAPIVersion()
        {
                return LibraryContext.GetVersion();
        }
        /*********************************************************
        * Function to get the version of the IxderixSqlClrWrapper DLL that is being 
        * used which is itself built on a specific version of that Simple API
        * Inputs:  None
        * Outputs:  String
       *********************************************************/
        [Microsoft.SqlServer.Server.SqlFunction]
        public static SqlString getIxderixSQLCLRWrapperVersion()
        {
            return "IxderixSQLCLRWrapper 2.0 based on .NET Simple API 4.3";
        }
        #endregion
    }
}
