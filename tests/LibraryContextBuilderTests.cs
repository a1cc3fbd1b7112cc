/*
 * Checks LibraryContext.Builder's own rules, which run before any native call. Build needs a
 * policy, and a client ID setter that refuses a field leaves the builder unchanged. Builders are
 * equal, and hash alike, exactly when their settings match.
 */
using System;
using Ixderix.SecureData.Enterprise.SqlClr;
using Xunit;

namespace Security.Tests
{
    // The builder's rules, which run before any native call.
    public class LibraryContextBuilderTests
    {
        /// <summary>
        /// A builder with every client ID field set. A null device version is accepted here, so it
        /// serves as a valid starting point.
        /// </summary>
        private static LibraryContext.Builder NewBuilder()
        {
            return new LibraryContext.Builder()
                .SetPolicyURL("file:///policy.txt")
                .SetClientIdProduct("Product", "1.0")
                .SetClientIdOS("Linux", "6.1")
                .SetClientIdDevice("Host", null);
        }

        [Fact]
        public void BuildWithoutPolicyThrowsPolicyIsRequired()
        {
            var e = Assert.Throws<VeException>(() => new LibraryContext.Builder().Build());
            Assert.Equal("A policy URL or a policy file path is required.", e.Message);
        }

        [Fact]
        public void ClientIdSettersRefuseBadFieldsAndLeaveTheBuilderAsItWas()
        {
            var builder = NewBuilder();

            // Each call breaks a different rule: a 129-character product name, a space in the
            // product version, and tabs in OS and device fields.
            Assert.Throws<VeException>(() => builder.SetClientIdProduct(new string('a', 129), "1"));
            Assert.Throws<VeException>(() => builder.SetClientIdProduct("Product", "1.2 beta"));
            Assert.Throws<VeException>(() => builder.SetClientIdOS("Linux\t", "6.1"));
            Assert.Throws<VeException>(() => builder.SetClientIdDevice("Host", "a\tb"));

            // Equality with a fresh builder shows that the refused calls left no partial change
            // behind.
            Assert.Equal(NewBuilder(), builder);
            // A 128-character device name is accepted, so this call does change the builder.
            builder.SetClientIdDevice(new string('d', 128), "Bare metal");
            Assert.NotEqual(NewBuilder(), builder);
        }

        [Fact]
        public void BuildersWithTheSameSettingsAreEqualAndHashAlike()
        {
            Assert.Equal(NewBuilder(), NewBuilder());
            Assert.Equal(NewBuilder().GetHashCode(), NewBuilder().GetHashCode());

            var other = NewBuilder().AllowShortFPE(true);
            Assert.NotEqual(NewBuilder(), other);
            // The hash codes must also differ, which fails if GetHashCode ignores the
            // AllowShortFPE setting.
            Assert.NotEqual(NewBuilder().GetHashCode(), other.GetHashCode());
            // Adding a policy file path to a builder that has a URL also makes it unequal.
            Assert.NotEqual(NewBuilder(), NewBuilder().SetPolicyFilePath("policy.txt"));
        }
    }
}
