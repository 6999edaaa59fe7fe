using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class ExampleTests
{
    [Fact]
    public async Task UnderFaketimeTheExamplePrintsTheDueReminderAndAfterEnterItsAcknowledgement()
    {
        // Its "Check mud weight" reminder comes due at 10:00, a few seconds after this start.
        var start = DateTime.Today.AddHours(9).AddMinutes(59).AddSeconds(50);
        var info = new ProcessStartInfo("faketime", "\"" + start.ToString("yyyy-MM-dd HH:mm:ss") + "\" dotnet Example.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        using var process = Process.Start(info);
        var output = new StringBuilder();
        var reading = Task.Run(() =>
        {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                output.AppendLine(line);
                if (line.EndsWith(", unacknowledged"))
                    process.StandardInput.WriteLine();
            }
        });
        bool ended = await Task.WhenAny(reading, Task.Delay(TimeSpan.FromSeconds(60))) == reading && process.WaitForExit(10000);
        if (!ended)
            process.Kill(true);

        Assert.True(ended, output.ToString());
        Assert.Contains("Check mud weight next runs at " + start.Date.AddHours(14), output.ToString());
        Assert.Contains("Inspect shakers next runs at " + start.Date.AddHours(20), output.ToString());
        Assert.Contains("Reminder: Check mud weight was due at " + start.ToString("dd-MMM-yy") + " 10:00:00, unacknowledged", output.ToString());
        Assert.Contains(", acknowledged by ", output.ToString());
    }
}
