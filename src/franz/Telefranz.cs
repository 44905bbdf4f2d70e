using Confluent.Kafka;
using System.Net;
using gray_messages;
using gray_messages.directorial;
using Newtonsoft.Json;
using gray_messages.@global;

namespace franz;

/// <summary>
/// uses 'singleton' pattern to create only one instance of Telefranz per process.
/// Handlers can be added and removed to a telefranz instance.
/// </summary>
public class Telefranz
{
    private IProducer<string, string> producer { get; set; }
    private report howToReport { get; set; }
    /// <summary>
    /// Static because each TopicConsumption builds its consumer from it, so Configure must run
    /// before any handler is added.
    /// </summary>
    protected static ConsumerConfig config { get; set; }
    /// <summary>
    /// Overwritten by the configured name; used as the key of every produced message and matched
    /// against stop.name.
    /// </summary>
    private string handling_group { get; set; } = "Liszt";
    /// <summary>
    /// Keyed by the caller's delegate so removeHandler can find the wrapper that was actually
    /// subscribed.
    /// </summary>
    private Dictionary<object, Action<object>> wrappedEventMap = new Dictionary<object, Action<object>>();
    private Dictionary<string, TopicConsumption> Consumptions { get; set; } = new Dictionary<string, TopicConsumption>();

    private static Telefranz instance = null;
    private static readonly object createLock = new object();

    private Telefranz(string name, string bootstrap_servers, List<string> commands = null, List<string> checks = null, List<string> errors = null, List<string> warnings = null)
    {
        // Processes sharing a name share a consumer group; Earliest makes a new group read each
        // topic from its start.
        config = new ConsumerConfig
        {
            AllowAutoCreateTopics = true,
            BootstrapServers = bootstrap_servers,
            GroupId = name,
            AutoOffsetReset = AutoOffsetReset.Earliest
        };
        var producerConfig = new ProducerConfig
        {
            BootstrapServers = config.BootstrapServers
        };
        producer = new ProducerBuilder<string, string>(producerConfig).Build();
        handling_group = name;
        howToReport = new report()
        {
            name = name,
            host = Dns.GetHostName(),
            errors = errors ?? new List<string>(),
            warnings = warnings ?? new List<string>()
        };
        if (commands?.Count > 0)
            howToReport.capabilites.commands = commands;
        if (checks?.Count > 0)
            howToReport.capabilites.checks = checks;

        // Registered in the constructor, so every configured process answers roll-calls and stop
        // orders without extra setup.
        addHandler<sound_off>((m) =>
        {
            ProduceMessage<report>(howToReport);
        });
        addHandler<stop>((m) =>
        {
            // A stop for another group is ignored; only a matching name ends this process. Closing the
            // consumer first commits the stop, so a restart under this name does not read it again.
            if (m.name == handling_group)
            {
                Consumptions[typeof(stop).ToString()].topicConsumer.Close();
                Environment.Exit(0);
            }
        });
    }

    public static void Configure(string name, string bootstrap_servers, List<string> commands = null, List<string> checks = null, List<string> errors = null, List<string> warnings = null)
    {
        // Only the first call builds the instance; later calls are ignored, whatever their
        // arguments.
        lock (createLock)
        {
            if (instance == null)
            {
                instance = new Telefranz(name, bootstrap_servers, commands, checks, errors, warnings);
            }
        }
    }

    public static Telefranz Instance
    {
        get
        {
            lock (createLock)
            {
                if (instance == null)
                    throw new NotInitializedException("Configure me first");
            }
            return instance;
        }
    }

    public void addHandler<T>(Action<T> theAction) where T : gray_messages.message, new()
    {
        // The topic is the full type name, e.g. gray_messages.global.stop, on both the producing
        // and the consuming side.
        string topic = typeof(T).ToString();
        if (!Consumptions.ContainsKey(topic))
        {
            Consumptions[topic] = new TopicConsumption(typeof(T));
        }
        // The `as` cast hands the handler null if the object is not a T.
        Action<object> wrapped = (object msg) => theAction.Invoke(msg as T);
        wrappedEventMap[theAction] = wrapped;
        Consumptions[topic].Subscribe(wrapped);
    }

    public void removeHandler<T>(Action<T> theAction) where T : gray_messages.message
    {
        string topic = typeof(T).ToString();
        // Throws KeyNotFoundException if the action was never added or was already removed.
        Action<object> wrapped = wrappedEventMap[theAction];
        Consumptions[topic].Unsubscribe(wrapped);
        wrappedEventMap.Remove(theAction);
    }

    public void ProduceMessage<T>(T message) where T : gray_messages.message
    {
        // Delivery is asynchronous; failures are only logged by the callback and never reach the
        // caller.
        producer.Produce(typeof(T).ToString(),
            new Message<string, string>() { Key = handling_group, Value = message.ToString() },
            (deliveryReport) =>
            {
                if (deliveryReport.Error.Code != ErrorCode.NoError)
                {
                    Console.Error.WriteLine("Failed to deliver message: " + deliveryReport.Error.Reason);
                }
            });
    }

    class TopicConsumption
    {
        private Task consumptionTask;
        private Type messageType;
        private string topic { get; set; }
        public IConsumer<string, string> topicConsumer { get; set; }
        public List<Action<object>> externalSubscribers { get; set; } = new List<Action<object>>();
        private CancellationTokenSource cancellationSource {get; set; } = new CancellationTokenSource();
        
        public TopicConsumption(Type messageType)
        {
            this.messageType = messageType;
            topic = messageType.ToString();
            topicConsumer = new ConsumerBuilder<string, string>(Telefranz.config).Build();
        }
        
        /// <summary>
        /// Consume() blocks until a message arrives, so cancellation is only checked between
        /// messages.
        /// </summary>
        private async void ConsumeTaskFor(string topic, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    ConsumeResult<string, string> nextMessage = null;
                    
                    try
                    {
                        nextMessage = topicConsumer.Consume();
                        object? maybeMessage = JsonConvert.DeserializeObject(nextMessage.Message.Value, messageType);
                        if (maybeMessage != null && (maybeMessage as gray_messages.message).type == maybeMessage.GetType().ToString())
                        {
                            foreach (Action<object> action in externalSubscribers.ToArray())
                            {
                                // A throwing handler skips the remaining handlers for this
                                // message, but the loop goes on.
                                action.Invoke(maybeMessage);
                            }
                        }
                    }
                    catch (JsonSerializationException jse)
                    {
                        Console.Error.WriteLine($"couldn't deserialize {nextMessage?.Message?.Value} as {messageType}; {jse}");
                    }
                    catch (ConsumeException ce)
                    {
                        // a consume error is logged and the loop goes on, as the consumer stays usable
                        Console.Error.WriteLine($"couldn't consume {topic}; {ce.Error.Reason}");
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("something happened in an action handler for: ");
                        Console.Error.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(e));
                    }
                }
            }
            finally
            {
                topicConsumer.Close();
                // Cancelling the source makes the next Subscribe discard this task and start
                // another.
                cancellationSource.Cancel();
            }
        }

        internal void Unsubscribe(Action<object> wrapped)
        {
            externalSubscribers.Remove(wrapped);
            // With no handlers left, the consumer stops receiving the topic.
            if (externalSubscribers.Count == 0) topicConsumer.Unsubscribe();
        }

        internal void Subscribe(Action<object> wrapped)
        {
            // we start it (or restart it)
            if (cancellationSource.IsCancellationRequested)
            {
                consumptionTask = null;
            } 
            
            if (consumptionTask == null || consumptionTask.IsCanceled || consumptionTask.IsCompleted)
            {
                // ConsumeTaskFor has no await, so it runs synchronously inside this task, which
                // completes only when the loop ends.
                consumptionTask = Task.Run(()=> { this.ConsumeTaskFor(topic, cancellationSource.Token);});
            }
            // the first handler, at the start or after the last was removed, (re)subscribes to the topic;
            if (externalSubscribers.Count == 0)
            {
                topicConsumer.Unsubscribe();
                topicConsumer.Subscribe(topic);
            }

            externalSubscribers.Add(wrapped);
        }
    }
}
