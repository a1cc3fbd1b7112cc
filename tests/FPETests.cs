/*
 * Exercises the library as a caller would. A LibraryContext is built from a policy file, and FPE
 * objects are built on it with a format, an identity and credentials. The tests then check protect
 * and access, data ranges, key numbers and the error messages. Each test makes its own context in
 * using blocks so the native objects are released. PolicyPath and Cards are also reused by the
 * wrapper tests.
 */
using System;
using System.IO;
using System.Linq;
using Ixderix.SecureData.Enterprise.SqlClr;
using Xunit;

namespace Security.Tests
{
    // The library as a caller uses it, against the SimpleAPI stand-in and its sample policy.
    public class FPETests
    {
        internal static readonly string PolicyPath =
            Path.Combine(Path.GetDirectoryName(typeof(FPETests).Assembly.Location), "policy.txt");

        /// <summary>
        /// The three card numbers use dashes, spaces and no separator, so the separator handling of
        /// the format is covered.
        /// </summary>
        internal static readonly string[] Cards = { "4111-1111-1111-1111", "5500 0000 0000 0004", "378282246310005" };

        /// <summary>
        /// allowShortFPE defaults to false, so values too short for encryption throw, as
        /// ValueErrorsSayWhy checks with "12-345".
        /// </summary>
        private static LibraryContext NewContext(bool allowShortFPE = false)
        {
            return new LibraryContext.Builder().SetPolicyFilePath(PolicyPath).AllowShortFPE(allowShortFPE).Build();
        }

        /// <summary>
        /// The defaults give the CC format with username and password credentials. Only the
        /// identity is left for a test to vary.
        /// </summary>
        private static FPE NewFPE(LibraryContext context, string format = "CC", string identity = "alice@example.com")
        {
            return context.GetFPEBuilder(format).SetIdentity(identity).SetUsernamePassword("alice", "alice-password").Build();
        }

        // Characters of the format's alphabet stay in it; every other character stays where it is.
        private static void AssertFormatKept(string alphabet, string plaintext, string ciphertext)
        {
            Assert.NotEqual(plaintext, ciphertext);
            Assert.Equal(plaintext.Length, ciphertext.Length);
            for (int i = 0; i < plaintext.Length; i++)
            {
                // A character belongs to the format when the alphabet holds it. For
                // "4111-1111-1111-1111" with the digit alphabet, the dashes at indexes 4, 9 and 14
                // must come back unchanged.
                if (alphabet.IndexOf(plaintext[i]) >= 0)
                {
                    Assert.True(alphabet.IndexOf(ciphertext[i]) >= 0);
                }
                else
                {
                    Assert.Equal(plaintext[i], ciphertext[i]);
                }
            }
        }

        [Fact]
        public void ContextsFromAPolicyFileAndAFileUrlProtectAlike()
        {
            using (var fromFile = NewContext())
            using (var fromUrl = new LibraryContext.Builder().SetPolicyURL("file://" + PolicyPath).Build())
            {
                // Both contexts load the same policy, so the same card must give the same
                // ciphertext from either one.
                Assert.Equal(NewFPE(fromFile).Protect(Cards[0]), NewFPE(fromUrl).Protect(Cards[0]));
                // The test passes only if this extra Dispose does not throw.
                fromFile.Dispose(); // and once more by the using block
            }
        }

        [Fact]
        public void VersionComesFromTheNativeLibrary()
        {
            Assert.Equal("1.0.0 (stand-in)", LibraryContext.GetVersion());
            Assert.Equal(100, LibraryContext.GetVersionNumber());
        }

        [Fact]
        public void ProtectThenAccessGivesTheOriginalsBackInTwoFormats()
        {
            using (var context = NewContext())
            {
                var byPassword = NewFPE(context);
                // The second FPE uses a shared secret and another format, so both kinds of
                // credentials and two alphabets go through the same loop.
                var bySecret = context.GetFPEBuilder("AlphaNumeric").SetIdentity("batch").SetSharedSecret("shared-secret-1").Build();
                var digits = Tuple.Create(byPassword, "0123456789", Cards);
                // ß, ü, the hyphens and the spaces are not in this alphabet, so AssertFormatKept
                // requires them to stay where they are.
                var alphanumeric = Tuple.Create(bySecret, "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz",
                    new[] { "AB12-cd34-EF56", "Straße 12 Zürich" });
                foreach (var pair in new[] { digits, alphanumeric })
                {
                    foreach (var value in pair.Item3)
                    {
                        string ciphertext = pair.Item1.Protect(value);
                        AssertFormatKept(pair.Item2, value, ciphertext);
                        // Protecting the same value twice must give the same ciphertext, so
                        // protection is deterministic for one FPE object.
                        Assert.Equal(ciphertext, pair.Item1.Protect(value));
                        Assert.Equal(value, pair.Item1.Access(ciphertext));
                    }
                    // Empty strings pass through both ways unchanged instead of raising the
                    // too-short error.
                    Assert.Equal("", pair.Item1.Protect(""));
                    Assert.Equal("", pair.Item1.Access(""));
                    // Each FPE is disposed inside the loop while its context is still open, before
                    // the context's using block ends.
                    pair.Item1.Dispose();
                }
            }
        }

        [Fact]
        public void DataRangesProtectAndAccessEachValue()
        {
            using (var context = NewContext())
            using (var fpe = NewFPE(context))
            {
                // The batch result must equal one Protect per value, in the same order, and
                // AccessDataRanges must undo it.
                string[] ciphertexts = fpe.ProtectDataRanges(Cards);
                Assert.Equal(Cards.Select(fpe.Protect), ciphertexts);
                Assert.Equal(Cards, fpe.AccessDataRanges(ciphertexts));
            }
        }

        [Fact]
        public void KeyNumbersSelectTheKey()
        {
            using (var context = NewContext())
            using (var fpe = NewFPE(context))
            {
                // The policy holds keys 1, 2 and 3, and the current one is 3. So plain Protect
                // matches ProtectWithKeyNumber with 3, while key 1 gives a different result.
                Assert.Equal(new uint[] { 1, 2, 3 }, fpe.GetKeyNumbers());
                Assert.Equal(3u, fpe.GetCurrentKeyNumber());
                Assert.Equal(fpe.Protect(Cards[0]), fpe.ProtectWithKeyNumber(Cards[0], 3));
                Assert.NotEqual(fpe.Protect(Cards[0]), fpe.ProtectWithKeyNumber(Cards[0], 1));
                // For a key number not in the policy, Message gives the general reason and
                // DetailedMessage adds the number that was asked for.
                var e = Assert.Throws<VeException>(() => fpe.ProtectWithKeyNumber(Cards[0], 9));
                Assert.Equal("The key number is not in the policy.", e.Message);
                Assert.Contains("key number 9", e.DetailedMessage);
            }
        }

        [Fact]
        public void FullIdentityIsTheOneTheObjectWasBuiltWith()
        {
            using (var context = NewContext())
            using (var fpe = NewFPE(context, identity: "bob@example.com"))
            {
                Assert.Equal("bob@example.com", fpe.GetFullIdentity());
                // Keeping the format and credentials but changing only the identity changes the
                // ciphertext.
                Assert.NotEqual(NewFPE(context).Protect(Cards[0]), fpe.Protect(Cards[0]));
            }
        }

        [Fact]
        public void PolicyAndCredentialErrorsSayWhy()
        {
            // An unreachable policy URL already fails in Build, and DetailedMessage names the URL.
            var e = Assert.Throws<VeException>(() => new LibraryContext.Builder().SetPolicyURL("https://policy.example/vfs").Build());
            Assert.Equal("The policy server cannot be reached.", e.Message);
            Assert.Contains("https://policy.example/vfs", e.DetailedMessage);

            using (var context = NewContext())
            {
                // Build accepts a wrong password; the error appears only when Protect or Access is
                // called.
                var wrongPassword = context.GetFPEBuilder("CC").SetUsernamePassword("alice", "wrong").Build();
                // Even after a thousand failures each way, the next call must still report the
                // credentials, not some other error.
                for (int i = 0; i < 1000; i++)
                {
                    Assert.Throws<VeException>(() => wrongPassword.Protect(Cards[0]));
                    Assert.Throws<VeException>(() => wrongPassword.Access(Cards[0]));
                }
                e = Assert.Throws<VeException>(() => wrongPassword.Protect(Cards[0]));
                Assert.Equal("The credentials are not accepted.", e.Message);
                e = Assert.Throws<VeException>(() => wrongPassword.Access(Cards[0]));
                Assert.Equal("The credentials are not accepted.", e.Message);

                // An unknown format is also accepted by Build and is only reported on first use,
                // with the format name in DetailedMessage.
                var unknownFormat = context.GetFPEBuilder("IBAN").SetSharedSecret("shared-secret-1").Build();
                e = Assert.Throws<VeException>(() => unknownFormat.Access(Cards[0]));
                Assert.Equal("The format is not in the policy.", e.Message);
                Assert.Contains("IBAN", e.DetailedMessage);

                // Each of these two builders lacks one requirement, and Build reports it with the
                // matching ErrorStrings text.
                e = Assert.Throws<VeException>(() => context.GetFPEBuilder("CC").Build());
                Assert.Equal("No credentials are set: set a shared secret, or a username and password.", e.Message);
                e = Assert.Throws<VeException>(() => context.GetFPEBuilder().SetSharedSecret("shared-secret-1").Build());
                Assert.Equal("No format is set: give one to GetFPEBuilder or SetFormat.", e.Message);
            }
        }

        [Fact]
        public void ValueErrorsSayWhy()
        {
            using (var context = NewContext())
            using (var fpe = NewFPE(context))
            {
                // "12-345" is too short under the default context; below, a context built with
                // AllowShortFPE lets it round-trip.
                var e = Assert.Throws<VeException>(() => fpe.Protect("12-345"));
                Assert.Equal("The value is too short for format-preserving encryption.", e.Message);

                e = Assert.Throws<VeException>(() => fpe.ProtectWithKeyNumber(Cards[0], 0));
                Assert.Equal("keyNumber must be greater than zero.", e.Message);

                e = Assert.Throws<VeException>(() => fpe.ProtectDataRanges(new[] { Cards[0] }));
                Assert.Equal("Data ranges need at least two values.", e.Message);
                // The second value holds a tab. The error counts three values against a count of
                // 2, so a tab inside a value is refused in data ranges.
                e = Assert.Throws<VeException>(() => fpe.ProtectDataRanges(new[] { Cards[0], "4111\t1111111" }));
                Assert.Equal("3 values were given, but the count is 2", e.Message);
            }
            using (var shortAllowed = NewContext(allowShortFPE: true))
            using (var fpe = NewFPE(shortAllowed))
            {
                Assert.Equal("12-345", fpe.Access(fpe.Protect("12-345")));
            }
        }
    }
}
