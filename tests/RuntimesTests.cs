/*
 * Tests the runtime check, the installer run and the text for installer exit codes. The installer
 * is a vc_redist.x86.exe copied from the test output folder. Each test starts from a cleared
 * runtime key, so Check first reports the runtime missing. Install with its last argument true
 * leaves it missing, while false makes Check then find it.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DalvoZo.Tests {
    // The runtime check reads the registry (Mono's own store here); each test clears the key
    // before and after.
    public class RuntimesTests : IDisposable {
        public RuntimesTests() { Clear(); }
        public void Dispose() { Clear(); }
        static void Clear() {
            // Passing false lets DeleteSubKeyTree succeed when the key is already absent.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                hklm.DeleteSubKeyTree(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86", false);
        }
        /// <summary>
        /// The installer must sit beside the test binaries. Check gives its path only once it is in
        /// the game folder.
        /// </summary>
        static void LayInstaller(GameFolder g) { File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vc_redist.x86.exe"), g.At("vc_redist.x86.exe")); }

        [Fact]
        public void CheckReportsTheRuntimeMissingWithAndWithoutItsInstaller() {
            using (var g = new GameFolder()) {
                var without = Assert.Single(Runtimes.Check(g.Root));
                Assert.False(without.Ok);
                Assert.Null(without.Installer);
                Assert.EndsWith("missing, and its installer is not in the game folder", without.Line);
                LayInstaller(g);
                var with = Assert.Single(Runtimes.Check(g.Root));
                Assert.False(with.Ok);
                Assert.Equal(g.At("vc_redist.x86.exe"), with.Installer);
                Assert.EndsWith(": missing", with.Line);
            }
        }

        [Fact]
        public void InstallRunsTheInstallerAndCheckThenFindsTheRuntime() {
            using (var g = new GameFolder()) {
                LayInstaller(g);
                // Both calls return 0, yet only the one with false leaves the runtime registered.
                Assert.Equal(0, Runtimes.Install(g.Root, Runtimes.Check(g.Root), true));
                Assert.False(Runtimes.Check(g.Root)[0].Ok);
                Assert.Equal(0, Runtimes.Install(g.Root, Runtimes.Check(g.Root), false));
                var need = Runtimes.Check(g.Root)[0];
                Assert.True(need.Ok);
                Assert.EndsWith(": installed", need.Line);
            }
        }

        [Fact]
        public void InstallTextTellsEachKindOfCode() {
            // 0 is success, 3010 asks for a restart and 1223 is a cancel. Other codes, such as
            // 1603, are quoted by number.
            Assert.Equal("The program from Microsoft was installed.", Runtimes.InstallText(0));
            Assert.Contains("Restart Windows", Runtimes.InstallText(3010));
            Assert.Contains("cancelled", Runtimes.InstallText(1223));
            Assert.Contains("code 1603", Runtimes.InstallText(1603));
        }
    }
}
