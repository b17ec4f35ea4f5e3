/*
 * Tests shared helpers: refusing control characters in FTP paths, masking a password in diagnostic
 * text, reloading settings saved under XDG_CONFIG_HOME with a fallback to defaults, and the batch
 * runner's counting, stopping and progress reporting.
 */
namespace ZenveTro.Tests;

public class SharedTypesTests
{
    [Theory]
    [InlineData("/home/a\r\nDELE x")]
    [InlineData("/home/a\nb")]
    [InlineData("/home/a\0b")]
    public void FtpPathPolicy_refuses_control_characters(string path)
    {
        // CR, LF and NUL are refused because they could end an FTP command early, as the injected
        // DELE in the first row shows. Spaces and non-ASCII names come back unchanged.
        Assert.Throws<ArgumentException>(() => FtpPathPolicy.Checked(path));
        Assert.Equal("/home/a b/파일.txt", FtpPathPolicy.Checked("/home/a b/파일.txt"));
    }

    [Fact]
    public void Redact_masks_every_occurrence_and_keeps_text_without_password()
    {
        Assert.Equal("USER kim PASS ******** (********)", DiagnosticLog.Redact("USER kim PASS s3cr.t (s3cr.t)", "s3cr.t"));
        Assert.Equal("no secret here", DiagnosticLog.Redact("no secret here", "s3cr.t"));
        // An empty password masks nothing, leaving the text as given.
        Assert.Equal("PASS ", DiagnosticLog.Redact("PASS ", ""));
    }

    [Fact]
    public void AppSettings_reloads_what_was_saved_and_falls_back_to_defaults_on_a_broken_file()
    {
        // The settings path follows XDG_CONFIG_HOME, so the variable is pointed at a temp folder
        // and restored in finally. The shared AppSettings.Config values this test changes are put
        // back there too.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var dir = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        var config = AppSettings.Config;
        var (autoLogin, user) = (config.AutoLogin, config.UserId);
        try
        {
            Assert.StartsWith(dir, AppSettings.FilePath);
            config.AutoLogin = true;
            config.UserId = "tester";
            config.DismissedNewFileEvents.Add("event-1");
            AppSettings.SaveConfig();
            var loaded = AppSettings.Load();
            Assert.True(loaded.AutoLogin);
            Assert.Equal("tester", loaded.UserId);
            Assert.Contains("event-1", loaded.DismissedNewFileEvents);

            // Truncated JSON must not make Load throw; it yields an object holding the defaults.
            File.WriteAllText(AppSettings.FilePath, "{ \"AutoLogin\": tru");
            var defaults = AppSettings.Load();
            Assert.False(defaults.AutoLogin);
            Assert.True(defaults.NewFileNotificationEnabled);
            Assert.Equal("", defaults.UserId);
        }
        finally
        {
            (config.AutoLogin, config.UserId) = (autoLogin, user);
            config.DismissedNewFileEvents.Remove("event-1");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Batch_counts_failures_stops_between_items_and_handles_an_empty_batch()
    {
        var steps = new List<BatchOperationStep<string>>();
        var failed = new List<string>();
        // The failing item goes to the failure callback while the others still run. Six steps for
        // three items means two reports per item, the last one holding the final counts.
        var result = await BatchOperation.RunAsync(["a", "bad", "c"],
            item => item == "bad" ? throw new IOException("refused") : Task.CompletedTask,
            steps.Add, () => false, (item, _) => failed.Add(item));
        Assert.Equal(new BatchOperationResult(3, 3, 2, 1, false), result);
        Assert.Equal(["bad"], failed);
        Assert.Equal(6, steps.Count);
        Assert.Equal(new BatchOperationStep<string>("c", 3, 3, 2, 1, false), steps[^1]);

        bool stop = false;
        var done = new List<string>();
        // The stop callback is checked between items, so the item that set the flag still
        // completes and the remaining two never start.
        result = await BatchOperation.RunAsync(["a", "b", "c"], item => { done.Add(item); stop = true; return Task.CompletedTask; },
            _ => { }, () => stop, (_, _) => { });
        Assert.Equal(new BatchOperationResult(3, 1, 1, 0, true), result);
        Assert.Equal(["a"], done);

        // The progress callback throws, so an empty batch passes only if no step is ever reported.
        result = await BatchOperation.RunAsync(Array.Empty<string>(), _ => Task.CompletedTask, _ => throw new InvalidOperationException(), () => false, (_, _) => { });
        Assert.Equal(new BatchOperationResult(0, 0, 0, 0, false), result);
    }
}
