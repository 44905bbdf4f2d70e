using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using Confluent.Kafka;
using franz;
using gray_messages.directorial;
using gray_messages.@global;
using Xunit;

namespace tests;

/// <summary>
/// Starts stubs/kafka-mock, the stand-in broker, and configures this process's Telefranz against it.
/// </summary>
public class BrokerFixture : IDisposable
{
    public const string Name = "franz-tests";
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public readonly string Address;
    public readonly Exception BeforeConfigure;
    private readonly Process broker;

    public BrokerFixture()
    {
        var address = new TaskCompletionSource<string>();
        broker = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root, "stubs", "kafka-mock")) { RedirectStandardError = true });
        broker.ErrorDataReceived += (s, e) =>
        {
            // The broker's address is the last space-separated word of the stderr line containing
            // "replaced with ".
            if (e.Data?.Contains("replaced with ") == true)
                address.TrySetResult(e.Data.Substring(e.Data.LastIndexOf(' ') + 1));
        };
        broker.BeginErrorReadLine();
        // Blocks for up to 30 seconds; on timeout the .Result call throws and the fixture fails to
        // construct.
        Address = address.Task.WaitAsync(TimeSpan.FromSeconds(30)).Result;
        // Reading Instance before Configure must happen first, so the exception it throws is kept
        // for the test that checks it.
        try { _ = Telefranz.Instance; } catch (Exception e) { BeforeConfigure = e; }
        // Telefranz is process-wide, so every test shares this configuration; the report test
        // expects these same lists back.
        Telefranz.Configure(Name, Address, new List<string> { "uptime" }, null, new List<string> { "disk full" }, new List<string> { "low memory" });
    }

    /// <summary>
    /// Walks up until a directory holding "stubs" is found; the trailing slash is trimmed so each
    /// step really moves up. At the filesystem root the parent is null and the combine throws.
    /// </summary>
    private static string FindRoot(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

    /// <summary>
    /// Kills the whole tree, since bash starts the broker as a child.
    /// </summary>
    public void Dispose() => broker.Kill(true);
}

public class BrokerTests : IClassFixture<BrokerFixture>
{
    private static readonly TimeSpan patience = TimeSpan.FromMinutes(2);
    private readonly BrokerFixture broker;

    public BrokerTests(BrokerFixture broker)
    {
        this.broker = broker;
    }

    [Fact]
    public void InstanceNeedsConfigureFirstAndLaterConfiguresAreIgnored()
    {
        Assert.IsType<NotInitializedException>(broker.BeforeConfigure);
        var first = Telefranz.Instance;
        // A second Configure with another name must leave the same instance in place.
        Telefranz.Configure("another", broker.Address);
        Assert.Same(first, Telefranz.Instance);
    }

    [Fact]
    public async Task ProducedMessageIsKeyedByNameOnItsTypesTopicAndReachesHandler()
    {
        var got = new TaskCompletionSource<execute_command>();
        Telefranz.Instance.addHandler<execute_command>((m) => got.TrySetResult(m));
        Telefranz.Instance.ProduceMessage(new execute_command() { command = "ls", args = "-l", timeout = TimeSpan.FromSeconds(5) });
        var m = await got.Task.WaitAsync(patience);
        Assert.Equal(("ls", "-l", TimeSpan.FromSeconds(5)), (m.command, m.args, m.timeout));

        // A separate group reading from the earliest offset sees the message even though
        // Telefranz's consumer already took it.
        using var raw = new ConsumerBuilder<string, string>(new ConsumerConfig { BootstrapServers = broker.Address, GroupId = "raw", AutoOffsetReset = AutoOffsetReset.Earliest }).Build();
        raw.Subscribe("gray_messages.directorial.execute_command");
        Assert.Equal(BrokerFixture.Name, raw.Consume(patience).Message.Key);
    }

    [Fact]
    public void HandlerThatThrowsOrAValueNotATDoesNotStopTheNextMessage()
    {
        var seen = new ConcurrentQueue<string>();
        Telefranz.Instance.addHandler<command_error>((m) =>
        {
            seen.Enqueue(m.command);
            throw new Exception("handler fails");
        });
        Telefranz.Instance.ProduceMessage(new command_error() { command = "first" });
        using (var raw = new ProducerBuilder<string, string>(new ProducerConfig { BootstrapServers = broker.Address }).Build())
        {
            // The same key as Telefranz's messages puts this on the same partition, so it arrives
            // between "first" and "last".
            raw.Produce("gray_messages.directorial.command_error", new Message<string, string> { Key = BrokerFixture.Name, Value = "not json" });
            raw.Flush(patience);
        }
        Telefranz.Instance.ProduceMessage(new command_error() { command = "last" });
        Assert.True(SpinWait.SpinUntil(() => seen.Contains("last"), patience));
        // "last" arriving proves that neither the throwing handler nor the unparsable value
        // stopped consumption.
        Assert.Equal(new[] { "first", "last" }, seen);
    }

    [Fact]
    public async Task RemovedHandlerGetsNothingMoreAndAHandlerAddedAgainReceives()
    {
        var first = new ConcurrentQueue<string>();
        Action<command_output> h1 = (m) => first.Enqueue(m.command);
        Telefranz.Instance.addHandler(h1);
        Telefranz.Instance.ProduceMessage(new command_output() { command = "one" });
        Assert.True(SpinWait.SpinUntil(() => first.Contains("one"), patience));

        Telefranz.Instance.removeHandler(h1);
        // Removing a handler that is no longer registered throws.
        Assert.Throws<KeyNotFoundException>(() => Telefranz.Instance.removeHandler(h1));
        var second = new TaskCompletionSource();
        Telefranz.Instance.addHandler<command_output>((m) => { if (m.command == "two") second.TrySetResult(); });
        Telefranz.Instance.ProduceMessage(new command_output() { command = "two" });
        await second.Task.WaitAsync(patience);
        Assert.Equal(new[] { "one" }, first);
    }

    [Fact]
    public async Task SoundOffBringsBackTheConfiguredReport()
    {
        var got = new TaskCompletionSource<report>();
        // Other processes on the broker may answer a sound_off, so only the report with this name
        // counts.
        Telefranz.Instance.addHandler<report>((r) => { if (r.name == BrokerFixture.Name) got.TrySetResult(r); });
        Telefranz.Instance.ProduceMessage(new sound_off());
        var mine = await got.Task.WaitAsync(patience);
        // Errors is expected because the fixture configured a non-empty error list.
        Assert.Equal((Dns.GetHostName(), report.status.Errors), (mine.host, mine.GetStatus()));
        Assert.Equal(new[] { "uptime" }, mine.capabilites.commands);
        Assert.Equal(new[] { "disk full" }, mine.errors);
        Assert.Equal(new[] { "low memory" }, mine.warnings);
    }

    [Fact]
    public void ExamplePrintsItsReportAndEndsOnlyOnAStopNamingIt()
    {
        var lines = new ConcurrentQueue<string>();
        var example = Process.Start(new ProcessStartInfo("dotnet", $"run --project {Path.Combine(BrokerFixture.Root, "example")} -- alpha {broker.Address} uptime") { RedirectStandardOutput = true });
        example.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
        example.BeginOutputReadLine();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => lines.Any((l) => l.StartsWith("alpha ") && l.EndsWith(" uptime")), patience));
            Telefranz.Instance.ProduceMessage(new stop() { name = "beta" });
            // printed by the example only after the stop for beta was on its way to it
            Telefranz.Instance.ProduceMessage(new report() { name = "marker" });
            Assert.True(SpinWait.SpinUntil(() => lines.Any((l) => l.StartsWith("marker ")), patience));
            Assert.False(example.HasExited);

            Telefranz.Instance.ProduceMessage(new stop() { name = "alpha" });
            Assert.True(example.WaitForExit(patience));
            Assert.Equal(0, example.ExitCode);
            // the stop was committed before the exit, so a restart as alpha does not read it again;
            // the stand-in's topics have four partitions
            using var alpha = new ConsumerBuilder<string, string>(new ConsumerConfig { BootstrapServers = broker.Address, GroupId = "alpha" }).Build();
            // A partition with no commit reports a negative offset; Math.Max maps it to 0, which
            // matches an empty partition's high watermark of 0.
            foreach (var committed in alpha.Committed(Enumerable.Range(0, 4).Select((p) => new TopicPartition("gray_messages.global.stop", p)), patience))
                Assert.Equal(alpha.QueryWatermarkOffsets(committed.TopicPartition, patience).High.Value, Math.Max(0, committed.Offset.Value));
        }
        finally
        {
            // Runs even when an assertion fails, so the example never outlives the test.
            example.Kill(true);
        }
    }
}
