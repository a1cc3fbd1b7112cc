/*
 * Calls the SQL CLR wrapper's static functions as the server does and checks the strings and
 * counts they return. The wrapper keeps one library context, a cache of FPE objects looked up by
 * the arguments they were built from, and a key store read from a file, all static. That is why
 * most tests first call Dispose and then initLibraryContext through Init. Failures come back as
 * message strings rather than exceptions. Some tests run a call on eight threads at once to check
 * that concurrent first calls share one cached object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixderix.SecureData.Enterprise.SqlClr;
using IxderixSQLCLRWrapper;
using Xunit;
using Wrapper = IxderixSQLCLRWrapper.IxderixSQLCLRWrapper;

namespace Security.Tests
{
    // The wrapper's functions called as SQL Server calls them. They share static state, so these tests
    // run one after another in one collection, and each that uses it starts from Dispose.
    public class WrapperTests
    {
        private static readonly string PolicyURL = "file://" + FPETests.PolicyPath;
        private static readonly string[] Cards = FPETests.Cards;

        private static void Init()
        {
            // Dispose clears the static state left by earlier tests; "Passed." is its success
            // text.
            Assert.Equal("Passed.", Wrapper.Dispose().Value);
            Assert.Equal("Passed.", Wrapper.initLibraryContext(PolicyURL, null, "Tests", "1", true, false).Value);
        }

        private static Utility.MyCryptoKey Key(string name, string identifier)
        {
            // Every key shares one policy and the same username and password. Keys differ only by
            // name and identifier, so the identifier is what sets their ciphertexts apart.
            return new Utility.MyCryptoKey { KeyName = name, URL = PolicyURL, Identifier = identifier, UserName = "alice", Password = "alice-password" };
        }

        private static Utility.MyFileCryptoKey SaveKeyStore(string paymentsIdentifier = "alice@example.com")
        {
            // The key order is kept in the file: payments first, then hr, which is how
            // ReloadKeyStore and VerifyLoaded list them.
            var store = new Utility.MyFileCryptoKey { KeyStore = new List<Utility.MyCryptoKey> { Key("payments", paymentsIdentifier), Key("hr", "hr-batch") } };
            // The file name comes from the wrapper, so the tests write the same file the wrapper
            // reads.
            Utility.MyFileCryptoKey.SaveKeyStore(Wrapper.GetKeyStoreFileName().Value, store);
            return store;
        }

        // Runs the call on several threads at once and returns their results.
        private static string[] InParallel(Func<string> call)
        {
            // Eight threads are started. The Barrier releases them only when every one has reached
            // SignalAndWait, so the calls begin together.
            var results = new string[8];
            using (var start = new Barrier(results.Length))
            {
                var threads = Enumerable.Range(0, results.Length)
                    .Select(i => new Thread(() => { start.SignalAndWait(); results[i] = call(); })).ToList();
                threads.ForEach(t => t.Start());
                // All threads are joined before the results are read, and each results[i] is
                // written by its own thread alone.
                threads.ForEach(t => t.Join());
            }
            return results;
        }

        [Fact]
        public void ProtectThenAccessThroughCachedFPEObjects()
        {
            Init();
            foreach (var value in Cards)
            {
                string byPassword = Wrapper.protectFPE("CC", "alice@example.com", null, "alice", "alice-password", value).Value;
                string bySecret = Wrapper.protectFPE("CC", "batch", "shared-secret-1", null, null, value).Value;
                Assert.NotEqual(value, byPassword);
                Assert.NotEqual(byPassword, bySecret);
                Assert.Equal(value, Wrapper.accessFPE("CC", "alice@example.com", null, "alice", "alice-password", byPassword).Value);
                Assert.Equal(value, Wrapper.accessFPE("CC", "batch", "shared-secret-1", null, null, bySecret).Value);
            }
            // There are two cached objects, one per credential set, even though each was used for
            // every card and for both protect and access.
            Assert.Equal(2, Wrapper.getFPEObjectCount());
            // removeFPE answers "Passed" without the full stop that the other functions add.
            Assert.Equal("Passed", Wrapper.removeFPE("CC", "batch", "shared-secret-1", null, null).Value);
            Assert.Equal(1, Wrapper.getFPEObjectCount());

            // A second initLibraryContext drops the FPE objects built on the context that it replaces.
            string once = Wrapper.protectFPE("CC", "carol", null, "alice", "alice-password", Cards[0]).Value;
            // This replaces the context, dropping the object that protected "once". The access
            // below then builds a fresh one, which still decrypts because the same policy is
            // loaded.
            Assert.Equal("Passed.", Wrapper.initLibraryContext(PolicyURL, null, "Tests", "1", true, false).Value);
            Assert.Equal(Cards[0], Wrapper.accessFPE("CC", "carol", null, "alice", "alice-password", once).Value);
            Assert.Equal("Passed.", Wrapper.Dispose().Value);
            // After Dispose the cache holds no FPE objects.
            Assert.Equal(0, Wrapper.getFPEObjectCount());
        }

        [Fact]
        public void VersionsOfTheNativeLibraryAndTheWrapper()
        {
            Assert.Equal("1.0.0 (stand-in)", Wrapper.getSimpleAPIVersion().Value);
            Assert.Equal("IxderixSQLCLRWrapper 2.0 based on .NET Simple API 4.3", Wrapper.getIxderixSQLCLRWrapperVersion().Value);
        }

        [Fact]
        public void KeyStoreServesEncryptAndDecryptByKeyName()
        {
            Assert.Equal("Passed.", Wrapper.Dispose().Value);
            // GetKeyStoreFileName returns this fixed path, and every save and read in these tests
            // goes through it.
            Assert.Equal(@"D:\sql\app\ixderix\GARVETRA.store", Wrapper.GetKeyStoreFileName().Value);
            var saved = SaveKeyStore().KeyStore[0];
            Assert.Equal("payments alice-password", saved.KeyName + " " + saved.Password);
            var read = Utility.MyFileCryptoKey.ReadKeyStore(Wrapper.GetKeyStoreFileName().Value).KeyStore;
            // Reading the file back gives the keys in saved order, with identifiers, URL and
            // credentials intact.
            Assert.Equal(new[] { "payments", "hr" }, read.ConvertAll(k => k.KeyName));
            Assert.Equal(new[] { "alice@example.com", "hr-batch" }, read.ConvertAll(k => k.Identifier));
            Assert.All(read, k => Assert.Equal(PolicyURL + " alice alice-password", k.URL + " " + k.UserName + " " + k.Password));

            foreach (var value in Cards)
            {
                string ciphertext = Wrapper.Encrypt("CC", value, "payments").Value;
                Assert.NotEqual(value, ciphertext);
                // The two keys differ only in identifier, and that alone makes the ciphertexts
                // differ.
                Assert.NotEqual(ciphertext, Wrapper.Encrypt("CC", value, "hr").Value);
                Assert.Equal(value, Wrapper.Decrypt("CC", ciphertext, "payments").Value);
            }
            // ReloadKeyStore reports "Passed." followed by one tab-separated "Added:" entry per
            // key, in file order.
            Assert.Equal("Passed.\t Added:payments\t Added:hr", Wrapper.ReloadKeyStore().Value);
            // Right after the reload, VerifyLoaded counts two keys in the store, two in the
            // library and none in the FPE cache.
            Assert.Equal(" Keys in Keystore Loaded:2 Key Namepayments Identifieralice@example.com Usernamealice URL" + PolicyURL +
                " Key Namehr Identifierhr-batch Usernamealice URL" + PolicyURL + " Keys in Library Loaded:2 Keys in FPE Loaded:0",
                Wrapper.VerifyLoaded().Value);

            // After the key store changes, a reload puts its new entries in force.
            string forHr = Wrapper.Encrypt("CC", Cards[0], "hr").Value;
            Assert.NotEqual(forHr, Wrapper.Encrypt("CC", Cards[0], "payments").Value);
            // Giving payments the hr identifier makes both keys protect alike, so after the reload
            // payments must give hr's earlier ciphertext.
            SaveKeyStore("hr-batch");
            Assert.Equal("Passed.\t Added:payments\t Added:hr", Wrapper.ReloadKeyStore().Value);
            Assert.Equal(forHr, Wrapper.Encrypt("CC", Cards[0], "payments").Value);
        }

        [Fact]
        public void ParallelFirstCallsShareOneFPEObject()
        {
            // The key store read by Encrypt and Decrypt below is written once, before the rounds
            // start.
            SaveKeyStore();
            for (int round = 0; round < 50; round++)
            {
                // Each of the 50 rounds starts from an empty cache, so all eight threads race on
                // the first call.
                Init();
                string[] ciphertexts = InParallel(() => Wrapper.protectFPE("CC", "alice@example.com", null, "alice", "alice-password", Cards[0]).Value);
                // All eight ciphertexts must match, and the count of 1 below shows that only one
                // FPE object was kept.
                Assert.Single(ciphertexts.Distinct());
                Assert.Equal(Cards[0], Wrapper.accessFPE("CC", "alice@example.com", null, "alice", "alice-password", ciphertexts[0]).Value);
                Assert.Equal(1, Wrapper.getFPEObjectCount());

                Assert.StartsWith("Passed.", Wrapper.ReloadKeyStore().Value);
                // Encrypt by key name after a reload must match protectFPE with the same identity
                // and credentials.
                Assert.Equal(ciphertexts, InParallel(() => Wrapper.Encrypt("CC", Cards[0], "payments").Value));
                Assert.StartsWith("Passed.", Wrapper.ReloadKeyStore().Value);
                Assert.All(InParallel(() => Wrapper.Decrypt("CC", ciphertexts[0], "payments").Value), v => Assert.Equal(Cards[0], v));
            }
        }

        [Fact]
        public void SafeHandlesDisposeWhatTheyHold()
        {
            var context = new LibraryContext.Builder().SetPolicyURL(PolicyURL).Build();
            var fpe = context.GetFPEBuilder("CC").SetIdentity("alice@example.com").SetUsernamePassword("alice", "alice-password").Build();
            string ciphertext = fpe.Protect(Cards[0]);
            // Disposing the context's safe handle leaves the FPE already built on it working.
            new SafeLibraryContext(context).Dispose();
            // The pooled native object outlives its context; disposing the FPE object empties the pool.
            Assert.Equal(ciphertext, fpe.Protect(Cards[0]));
            new SafeFormatPreservingEncryption(fpe).Dispose();
            // Once the FPE's safe handle is disposed, Protect fails with the missing-argument
            // message instead of encrypting.
            Assert.Equal("An argument is missing.", Assert.Throws<VeException>(() => fpe.Protect(Cards[0])).Message);
        }

        [Fact]
        public void ErrorsComeBackAsMessages()
        {
            Assert.Equal("Passed.", Wrapper.Dispose().Value);
            // Each function catches the exception and returns a "Failed ...:" prefix followed by
            // the exception's message.
            Assert.StartsWith("Failed initializing LibraryContext:A policy URL or a policy file path is required.",
                Wrapper.initLibraryContext(null, null, null, null, true, false).Value);

            Init();
            Assert.StartsWith("Failed protecting data :The credentials are not accepted.",
                Wrapper.protectFPE("CC", "alice@example.com", null, "alice", "wrong", Cards[0]).Value);
            // Empty input gives empty output here too, not an error message.
            Assert.Equal("", Wrapper.protectFPE("CC", "alice@example.com", null, "alice", "alice-password", "").Value);

            var store = SaveKeyStore();
            Assert.StartsWith("Key name not in keystore", Wrapper.Encrypt("CC", Cards[0], "missing").Value);
            Assert.Equal("", Wrapper.Decrypt("CC", "", "payments").Value);

            // A key whose policy server can't be reached fails alone, and the others keep working.
            store.KeyStore[1].URL = "https://policy.example/vfs";
            Utility.MyFileCryptoKey.SaveKeyStore(Wrapper.GetKeyStoreFileName().Value, store);
            // After Dispose, the first Encrypt loads every key and returns the hr failure even
            // though it asked for payments. The next payments call succeeds, while hr keeps
            // failing.
            Assert.Equal("Passed.", Wrapper.Dispose().Value);
            Assert.StartsWith("Failed creating library Context:The policy server cannot be reached.", Wrapper.Encrypt("CC", Cards[0], "payments").Value);
            string ciphertext = Wrapper.Encrypt("CC", Cards[0], "payments").Value;
            Assert.StartsWith("Failed creating library Context:", Wrapper.Encrypt("CC", Cards[0], "hr").Value);
            Assert.Equal(Cards[0], Wrapper.Decrypt("CC", ciphertext, "payments").Value);
        }
    }
}
