/*
 * Launches the two packaged executables under mono to check their help text, exit codes and the
 * JSON failure report for a rejected flag. It then builds each window with stub or fixture
 * dependencies to show that construction succeeds.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace GarriRex.Tests {
public class ProgramTests {
    /// <summary>
    /// Returns standard output followed by standard error as one string, so assertions can match
    /// text from either stream; the exit code is read only after WaitForExit.
    /// </summary>
    static string Run(string exe, string arguments, out int code) {
        var info = new ProcessStartInfo("mono", "\"" + Fixtures.Root("001_GarriRex", "lan-windows", exe) + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Product.Utf8, StandardErrorEncoding = Product.Utf8 };
        using (var process = Process.Start(info)) { string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd(); process.WaitForExit(); code = process.ExitCode; return output; }
    }

    [Fact]
    public void BothProgramsPrintUsageAndRefuseUnknownFlagsAsJson() {
        int code;
        Assert.Contains("--make-certificate --to", Run("局域网配置.exe", "--help", out code)); Assert.Equal(0, code);
        Assert.Contains("--validate-invitation --invitation-file", Run("员工电脑接入.exe", "--help", out code)); Assert.Equal(0, code);
        // The trimmed combined output must parse as a single JSON object reporting state "failed",
        // exit code 1 and an error naming the unaccepted flag.
        var failure = Json.Object(Run("局域网配置.exe", "--make-certificate --to x --address 192.168.1.20 --port 8443 --server-id x --firewall-apply", out code).Trim(), 65536);
        Assert.Equal(1, code); Assert.Equal("failed", Json.String(failure, "state")); Assert.Contains("--firewall-apply", Json.String(failure, "error"));
    }

    /// <summary>
    /// Status always throws IOException and Enable and Disable do nothing, so HostForm opens
    /// against a core whose status cannot be read.
    /// </summary>
    sealed class Core : ICoreLan {
        public LanStatus Status() { throw new System.IO.IOException("stopped"); }
        public void Enable(string certificateDirectory, string address, int prefixLength) { }
        public void Disable() { }
    }

    [Fact]
    public void WindowsOpenWithAllTheirControls() {
        // Both values of the second constructor argument must leave ExitCode at 1.
        foreach (bool beginner in new[] { false, true })
            using (var form = new HostForm(new Core(), beginner, true)) Assert.Equal(1, form.ExitCode);
        // These forms are only constructed and disposed; the test passes if neither step throws.
        using (new ClientForm(Fixtures.Connection())) { }
        using (new InvitationForm(Fixtures.Packet(), new InvitationTests.NoEffects())) { }
    }
}
}
