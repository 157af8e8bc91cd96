/*
 * Runs the start script through bash with login arguments and a free PORT, returns everything it
 * printed, and checks the main-menu text for a full login and for one with an empty second
 * argument.
 */
using System.Diagnostics;
using Xunit;

/// <summary>The README's start command, run as a new user would.</summary>
[Collection("scenes")]
public class StartTests
{
    static string Start(params string[] login)
    {
        var start = new ProcessStartInfo("bash", new[] { "start.sh" }) { WorkingDirectory = StubServer.Root(""), RedirectStandardOutput = true };
        foreach (string arg in login) start.ArgumentList.Add(arg);
        start.Environment["PORT"] = StubServer.FreePort().ToString();
        using Process process = Process.Start(start);
        // Reading all output before WaitForExit keeps a full output pipe from stalling the child
        // process.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void TheStartCommandLogsInAndPrintsWhatTheMainMenuShows()
    {
        Assert.Contains("Main menu: Your account has not been used for Tooth Atlas 9", Start("someone@example.com", "secret", "TA9channel"));
        Assert.Contains("Main menu: Please fill in all fields to login", Start("someone@example.com", "", "TA9channel"));
    }
}
