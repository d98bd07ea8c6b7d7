/*
 * Starts the built D3D8Probe.exe under Mono, as it is run here, on the stand-ins of stubs/, and
 * checks what it prints and its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class D3D8ProbeTests
{
    static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    static readonly string stubs = Path.Combine(root, "stubs");

    static int Run(string adapters, string library, out string output)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(root, "D3D8Probe/bin/D3D8Probe.exe"));
        start.ArgumentList.Add(Path.Combine(stubs, library));
        start.Environment["LD_LIBRARY_PATH"] = stubs;
        start.Environment.Remove("D3D8_ADAPTERS");
        if (adapters != null) start.Environment["D3D8_ADAPTERS"] = adapters;
        using (var probe = Process.Start(start))
        {
            output = probe.StandardOutput.ReadToEnd();
            probe.WaitForExit();
            return probe.ExitCode;
        }
    }

    [Fact]
    public void ListsEachAdapterAndFindsHalOnAdapterZero()
    {
        string output;
        Assert.Equal(0, Run("Stand-in A=hal;Stand-in B", "libd3d8.so", out output));
        Assert.Equal("adapter=0 description=Stand-in A HAL=0x00000000\nadapter=1 description=Stand-in B HAL=0x8876086A\n", output);
    }

    // Exit 4 when only a later adapter has HAL, 3 when the root object isn't created, 2 when the
    // library doesn't load.
    [Theory]
    [InlineData("Stand-in A;Stand-in B=hal", "libd3d8.so", 4)]
    [InlineData(null, "libd3d8.so", 3)]
    [InlineData("Stand-in A=hal", "missing.so", 2)]
    public void ExitCodeTellsWhatFailed(string adapters, string library, int expected)
    {
        string output;
        Assert.Equal(expected, Run(adapters, library, out output));
    }
}
