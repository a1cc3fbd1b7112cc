using System.Collections.Generic;
using IxderixSQLCLRWrapper;
using Xunit;
using Wrapper = IxderixSQLCLRWrapper.IxderixSQLCLRWrapper;

namespace Security.Tests
{
    // Part 002's functions called as SQL Server calls them. They share static state, so these tests
    // run one after another in one collection, and each starts from Dispose.
    public class WrapperTests
    {
        private static readonly string PolicyURL = "file://" + FPETests.PolicyPath;
        private static readonly string[] Cards = FPETests.Cards;

        private static void Init()
        {
            Assert.Equal("Passed.", Wrapper.Dispose().Value);
            Assert.Equal("Passed.", Wrapper.initLibraryContext(PolicyURL, null, "Tests", "1", true, false).Value);
        }

        private static Utility.MyCryptoKey Key(string name, string identifier)
        {
            return new Utility.MyCryptoKey { KeyName = name, URL = PolicyURL, Identifier = identifier, UserName = "alice", Password = "alice-password" };
        }

        private static void SaveKeyStore()
        {
            var store = new Utility.MyFileCryptoKey { KeyStore = new List<Utility.MyCryptoKey> { Key("payments", "alice@example.com"), Key("hr", "hr-batch") } };
            Utility.MyFileCryptoKey.SaveKeyStore(Wrapper.GetKeyStoreFileName().Value, store);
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
            Assert.Equal(2, Wrapper.getFPEObjectCount());
            Assert.Equal("Passed", Wrapper.removeFPE("CC", "batch", "shared-secret-1", null, null).Value);
            Assert.Equal(1, Wrapper.getFPEObjectCount());
            Assert.Equal("Passed.", Wrapper.Dispose().Value);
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
            Assert.Equal(@"D:\sql\app\ixderix\GARVETRA.store", Wrapper.GetKeyStoreFileName().Value);
            SaveKeyStore();
            var read = Utility.MyFileCryptoKey.ReadKeyStore(Wrapper.GetKeyStoreFileName().Value).KeyStore;
            Assert.Equal(new[] { "payments", "hr" }, read.ConvertAll(k => k.KeyName));
            Assert.Equal(new[] { "alice@example.com", "hr-batch" }, read.ConvertAll(k => k.Identifier));
            Assert.All(read, k => Assert.Equal(PolicyURL + " alice alice-password", k.URL + " " + k.UserName + " " + k.Password));

            foreach (var value in Cards)
            {
                string ciphertext = Wrapper.Encrypt("CC", value, "payments").Value;
                Assert.NotEqual(value, ciphertext);
                Assert.NotEqual(ciphertext, Wrapper.Encrypt("CC", value, "hr").Value);
                Assert.Equal(value, Wrapper.Decrypt("CC", ciphertext, "payments").Value);
            }
            Assert.Equal("Passed.\t Added:payments\t Added:hr", Wrapper.ReloadKeyStore().Value);
            Assert.Equal(" Keys in Keystore Loaded:2 Key Namepayments Identifieralice@example.com Usernamealice URL" + PolicyURL +
                " Key Namehr Identifierhr-batch Usernamealice URL" + PolicyURL + " Keys in Library Loaded:2 Keys in FPE Loaded:2",
                Wrapper.VerifyLoaded().Value);
        }

        [Fact]
        public void ErrorsComeBackAsMessages()
        {
            Assert.Equal("Passed.", Wrapper.Dispose().Value);
            Assert.StartsWith("Failed initializing LibraryContext:A policy URL or a policy file path is required.",
                Wrapper.initLibraryContext(null, null, null, null, true, false).Value);

            Init();
            Assert.StartsWith("Failed protecting data :The credentials are not accepted.",
                Wrapper.protectFPE("CC", "alice@example.com", null, "alice", "wrong", Cards[0]).Value);
            Assert.Equal("", Wrapper.protectFPE("CC", "alice@example.com", null, "alice", "alice-password", "").Value);

            SaveKeyStore();
            Assert.StartsWith("Key name not in keystore", Wrapper.Encrypt("CC", Cards[0], "missing").Value);
            Assert.Equal("", Wrapper.Decrypt("CC", "", "payments").Value);
        }
    }
}
