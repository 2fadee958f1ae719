/*
 * Runs the built Example program as its own dotnet process from the matching examples output
 * folder. It reads the program's whole output under time limits, then checks exit code 0, the tree
 * and user lines it prints, a 20-character hex request code, and that the refused licence check
 * stops the program before "not reached".
 */
using System.Diagnostics;
using Xunit;

namespace Common.Tests;

public class ExampleTests
{
    [Fact]
    public async Task Example_prints_the_tree_and_users_then_the_licence_check_ends_it()
    {
        // Swaps the path segment, so "tests/Common.Tests/bin/<config>/<framework>/" becomes
        // "examples/Example/bin/<config>/<framework>/". The example must therefore be built with
        // the same configuration and framework.
        var folder = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Common.Tests"), Path.Combine("examples", "Example"));
        using var process = Process.Start(new ProcessStartInfo("dotnet", "Example.dll") { WorkingDirectory = folder, RedirectStandardOutput = true })!;
        // The output is read to the end before the exit is awaited, so a full redirected pipe
        // cannot block the child process. WaitAsync throws TimeoutException if a limit passes.
        var output = await process.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromMinutes(2));
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("  系统权限 (Account)", output);
        Assert.Contains("    用户管理 (AccountUser)", output);
        Assert.Contains("  系统日志 (Trace)", output);
        Assert.Contains("  Admin 管理", output);
        Assert.Matches(@"RequestCode: [0-9A-F]{20}", output);
        Assert.Contains("The activation code is not valid", output);
        Assert.DoesNotContain("not reached", output);
    }
}
