/*
 * Checks the slowdown analysis of two input forms: an incident JSON file read by
 * SlowdownAnalyzer.Write, and a CSV trace with a metadata file read by SlowdownTrace.Analyze. Each
 * test writes its inputs into a fresh temporary folder, runs the analysis, and reads the findings
 * or report files written back into that folder. A changed schema or header must make the analysis
 * throw an IOException.
 */
using System.Text.Json;
using Outbreak.Launcher;

namespace Outbreak.Launcher.Tests;

public sealed class SlowdownTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, deleted with its contents in Dispose, so
    /// the fixed file names below never collide between tests.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("slowdown-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The triple-dollar raw string keeps single and double braces as literal JSON and interpolates
    /// only {{{...}}}; Sequence repeats the Id, and A and B both carry update.
    /// </summary>
    private static string Clock(long id, ulong time, ulong update) =>
        $$$"""{"Id":{{{id}}},"Record":{"Time":{{{time}}},"Sequence":{{{id}}},"Kind":1,"Flags":0,"A":{{{update}}},"B":{{{update}}},"C":33619968,"D":0,"E":0}}""";

    /// <summary>
    /// Only the schema varies, so one input serves the accepted and the refused case; the clock
    /// records span 2000 ticks at frequency 1000, matching the 2.000 host seconds expected below,
    /// and record 4's A of 400 matches the 400.0 ms frame finding.
    /// </summary>
    private void WriteIncident(int schema) => File.WriteAllText(Path.Combine(folder, "incident.json"), $$$"""
        {"Id":"clock","Schema":{{{schema}}},"Process":{"Game":"file1"},"Trigger":"manual","Complete":true,
         "Handshake":{"Schema":1,"Frequency":1000},
         "Records":[{{{Clock(1, 0, 0)}}},{{{Clock(2, 1000, 1)}}},{{{Clock(3, 2000, 2)}}},
           {"Id":4,"Record":{"Time":2500,"Sequence":3,"Kind":2,"Flags":3,"A":400,"B":300,"C":50,"D":50,"E":0}}],
         "Health":[]}
        """);

    [Fact]
    public void AnalyzerWritesClockAndFrameFindings()
    {
        WriteIncident(1);
        SlowdownAnalyzer.Write(folder);
        var findings = File.ReadAllText(Path.Combine(folder, "findings.json"));
        var report = File.ReadAllText(Path.Combine(folder, "report.md"));
        Assert.Contains("Original clock advanced 0.033 game seconds in 2.000 host seconds", findings);
        Assert.Contains("Frame capture occupied 400.0 ms", findings);
        Assert.StartsWith("# Performance incident clock", report);
        Assert.Contains("Frame capture occupied 400.0 ms", report);
    }

    [Fact]
    public void AnalyzerRefusesAnotherSchema()
    {
        WriteIncident(2);
        var error = Assert.Throws<IOException>(() => SlowdownAnalyzer.Write(folder));
        Assert.Equal("Unsupported incident schema or clock frequency.", error.Message);
        // The schema is refused before findings.json is written, so no partial output is left
        // behind.
        Assert.False(File.Exists(Path.Combine(folder, "findings.json")));
    }

    private void WriteTrace(string header)
    {
        File.WriteAllText(Path.Combine(folder, "continuous-metadata.json"),
            """{"Schema":1,"Frequency":1000,"Plan":{"Game":"file1","Strict":false},"Complete":true,"Capped":false,"Dropped":0}""");
        // ReplaceLineEndings keeps rows LF-separated whatever the source file uses, and the
        // trailing empty line ends the CSV with a newline.
        File.WriteAllText(Path.Combine(folder, "continuous.csv"), header + "\n" + """
            1,0,0,0,0,0,1,0,0,0,33619968,0,0
            2,0,0,0,1000,1,1,0,1,1,33619968,0,0
            3,0,0,0,2000,2,1,0,2,2,33619968,0,0
            4,0,0,0,3500,3,2,3,400,300,50,50,0

            """.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void TraceFindsOneClockSlowdown()
    {
        WriteTrace("id,loss_epoch,thread,ring,time,sequence,kind,flags,a,b,c,d,e");
        SlowdownTrace.Analyze(folder);
        using var analysis = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "continuous-analysis.json")));
        var root = analysis.RootElement;
        Assert.Equal(4, root.GetProperty("Records").GetInt64());
        Assert.Equal(400, root.GetProperty("WorstFrameWorkMs").GetDouble());
        var trigger = Assert.Single(root.GetProperty("Triggers").EnumerateArray());
        Assert.Equal("original-clock-slowdown", trigger.GetProperty("Reason").GetString());
        Assert.Contains("Maximum frame work: 400.000 ms", File.ReadAllText(Path.Combine(folder, "continuous-report.txt")));
    }

    [Fact]
    public void TraceRefusesAnotherHeader()
    {
        WriteTrace("id,time,kind");
        var error = Assert.Throws<IOException>(() => SlowdownTrace.Analyze(folder));
        Assert.Equal("Unsupported continuous trace header.", error.Message);
    }
}
