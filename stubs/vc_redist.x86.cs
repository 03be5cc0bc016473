// Stand-in for Microsoft's installer vc_redist.x86.exe (Visual C++ 2015-2022 Redistributable,
// x86), not the real one: it marks the runtime installed in the place that Runtimes.Check reads
// (under Mono, Mono's own registry store) and exits 0. The tests' build makes the exe of it.
using Microsoft.Win32;

static class VcRedistStub {
    static int Main() {
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (var k = hklm.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"))
            k.SetValue("Installed", 1, RegistryValueKind.DWord);
        return 0;
    }
}
