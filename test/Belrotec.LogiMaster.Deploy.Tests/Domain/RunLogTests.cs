/*
 * Checks that the run log writer serialises concurrent reports. Two threads report 500 lines each,
 * and all 1000 must land in one file in the logs directory whose name carries the project, run id
 * and kind. Every line must also be forwarded once to the caller's progress sink.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Logging;

namespace Belrotec.LogiMaster.Deploy.Tests.Domain;

public class RunLogTests
{
    [Fact]
    public void Lines_reported_from_two_threads_all_reach_the_run_file()
    {
        var root = Directory.CreateTempSubdirectory("lm-log-").FullName;
        try
        {
            var paths = new LocalPaths(root);
            // Interlocked keeps the counter exact when both threads report at once.
            var forwarded = 0;
            string file;
            using (var log = new RunLogWriter(paths).Open("demo", "20250101-100000-ab12", "deploy", new Progress(() => Interlocked.Increment(ref forwarded))))
            {
                file = log.FilePath;
                Parallel.Invoke(
                    () => { for (var i = 0; i < 500; i++) log.Report(CommandOutput.Stdout("out " + i, "Run")); },
                    () => { for (var i = 0; i < 500; i++) log.Report(CommandOutput.Stderr("err " + i, "Run")); });
                // Flushed per line: readable while the run is still open.
                Assert.Equal(1000, File.ReadAllLines(file).Length);
            }

            Assert.Equal(paths.LogsDirectory, Path.GetDirectoryName(file));
            Assert.Contains("demo", Path.GetFileName(file));
            Assert.Contains("20250101-100000-ab12", Path.GetFileName(file));
            Assert.Contains("deploy", Path.GetFileName(file));
            var lines = File.ReadAllLines(file);
            Assert.Equal(500, lines.Count(l => l.Contains("[Stderr] [Run] err ")));
            // A line ends with its stream tag, source tag and message, after whatever prefix the
            // writer adds.
            Assert.Contains(lines, l => l.EndsWith("[Stdout] [Run] out 499"));
            Assert.Equal(1000, forwarded);
        }
        finally
        {
            // The temp root is removed even when an assertion fails.
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// A synchronous IProgress counts each forward on the reporting thread; Progress&lt;T&gt; would
    /// post the callbacks, and the count might lag at the assertion.
    /// </summary>
    private sealed class Progress(Action onReport) : IProgress<CommandOutput>
    {
        public void Report(CommandOutput value) => onReport();
    }
}
