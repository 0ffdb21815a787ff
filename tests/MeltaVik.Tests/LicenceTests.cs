/*
 * Checks licence handling against a temporary licence folder. A file that is not a valid signed
 * licence is reported invalid with a reason and never copied into place. Removal deletes the
 * user's licence file.
 */
using System;
using System.IO;
using MeltaVik.Standalone;
using Xunit;

namespace MeltaVik.Tests {
    public class LicenceTests : IDisposable {
        readonly TempDir dir = new TempDir();
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty folder, and Reload
        /// makes the loaded licence follow the variable. Dispose undoes both.
        /// </summary>
        public LicenceTests() { Environment.SetEnvironmentVariable("MELTAVIK_LICENCE_DIR", dir.Path); Licence.Reload(); }
        public void Dispose() { Environment.SetEnvironmentVariable("MELTAVIK_LICENCE_DIR", null); Licence.Reload(); dir.Dispose(); }

        /// <summary>
        /// The licence fields without a Signature line; the cases below add a damaged or a
        /// non-matching one.
        /// </summary>
        const string Body = "MeltaVik licence\nLicensee: Test Works\nLicence: T-1\nValid until: 2099-01-01\n";

        [Theory]
        [InlineData("just some text\n", "not a MeltaVik licence file")]
        [InlineData(Body + "Signature: ***not base64***\n", "its signature is damaged")]
        [InlineData(Body + "Signature: AAAA\n", "its signature does not fit")]
        public void AFileThatIsNotAValidLicenceIsRefusedAndNotInstalled(string text, string why) {
            string f = dir["other.sim3dlic"];
            File.WriteAllText(f, text);
            Licence.Info i = Licence.Install(f);
            Assert.Equal("invalid", i.State);
            Assert.Contains(why, i.Why);
            Assert.False(File.Exists(Licence.UserFile));
            Assert.Equal(Path.Combine(dir.Path, Licence.FileName), Licence.UserFile);
        }

        [Fact]
        public void RemoveDeletesTheUsersFile() {
            // An unsigned file placed directly still loads, but as invalid.
            File.WriteAllText(Licence.UserFile, Body);
            Assert.Equal("invalid", Licence.Reload().State);
            Licence.Remove();
            Assert.False(File.Exists(Licence.UserFile));
            Assert.Equal("none", Licence.Current.State);
        }
    }
}
