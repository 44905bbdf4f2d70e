using franz;
using gray_messages.@global;

// dotnet run --project example -- NAME BOOTSTRAP [COMMAND...]
Telefranz.Configure(args[0], args[1], args.Skip(2).ToList());
Telefranz.Instance.addHandler<report>((r) =>
{
    Console.WriteLine($"{r.name} {r.host} {r.GetStatus()} {string.Join(",", r.capabilites.commands ?? [])}");
});
// a roll-call: every configured process on the broker, this one included, answers with its report
Telefranz.Instance.ProduceMessage(new sound_off());
// a stop naming this process ends it with exit code 0
Thread.Sleep(Timeout.Infinite);
