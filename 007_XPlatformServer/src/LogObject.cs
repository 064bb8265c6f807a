using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;

/// <summary>
/// Object definition for the 'Log Object'.
/// XPlatform server uses a remote publisher / subscriber messaging model as a means for some remote objects to expose
/// their internal state in an asynchronous fashion.  This has been usefull for several objects which have multiple
/// event delegates a client may set.  They can simply subscribe to the desired events.
/// </summary>
public class LogObject : ObjectImplementationBase, ILogObject
{
    /// <summary>
    /// This is the main ID the client will invoke the object by.
    /// </summary>
    public const string OBJECT_ID = "7B7E4E00DF214DA59E357AC32F119DC0";

    /// <summary>
    /// Used for debug output to the server console window.
    /// </summary>
    private const string OBJECT_NAME = "Log Object";

    /// <summary>
    /// Describes the purpose of this object.  Mostly used for debug output to the server console window.
    /// </summary>
    private const string OBJECT_DESC = "Exposes internal server log events.";

    /// <summary>
    /// The object constructor.
    /// </summary>
    public LogObject() : base(OBJECT_ID, OBJECT_NAME, OBJECT_DESC) { }

    /// <summary>
    /// Method is invoked when the server starts.
    /// </summary>
    /// <param name="logger"></param>
    public override void Initialize(Logger logger)
    {
        // The base class is initialized before the log handler is attached, since the handler and
        // the batching loop both call into members the base sets up.
        base.Initialize(logger);

        logger.OnLogMessage += Logger_OnLogMessage;
        
        // setup our publisher / subscriber system.
        Log(Level.Notification, $"Starting NaglesAlgorithm thread...");
        // The batching loop runs detached and is never awaited; it stops only when signalClose
        // turns true, and any exception ends it after a single error log entry.
        Task.Run(() => { NaglesAlgorithm(); });
    }

    /// <summary>
    /// General asynchronous log message.
    /// </summary>
    [ObjectInterface]
    public event LogEventDelegate LogEvent;

    /// <summary>
    /// Asynchronous log message may contain one or multiple messages in a single message.
    /// </summary>
    [ObjectInterface]
    public event LogEventsDelegate LogEvents;

    /// <summary>
    /// The XPlatformServer uses a queue to store log messages that accumulate before we decide
    /// to send them off the client.  Anytime a log message is logged to the server log this event
    /// will fire.  The message is then enqueued to a ConcurrentQueue object were it they be stored
    /// until one of our subscriber's intervals fires, or we decide to trigger a flush.
    /// </summary>
    /// <param name="level"></param>
    /// <param name="message"></param>
    private void Logger_OnLogMessage(Level level, string message)
    {
        // ---------------------------------------------------------------------------------------
        // NOTE:  Optimization:  This is here to keep some of our legacy clients using the old event.
        //        All clients are free to switch to using the newer plural event delegate.
        // ---------------------------------------------------------------------------------------
        LogEvent?.Invoke((byte)level, message);

        // queue the log event for batching
        queue.Enqueue(new Tuple<Level, string>(level, message));
    }

    /// <summary>
    /// Queued log messages.
    /// </summary>
    readonly ConcurrentQueue<Tuple<Level, string>> queue = new ConcurrentQueue<Tuple<Level, string>>();

    /// <summary>
    /// Determines how frequently we batch messages.
    /// </summary>
    const int SUBSCRIPTION_INTERVAL = 200;

    /// <summary>
    /// An async task implementation.  This is used for handling subscribers to the asynchronous
    /// 'LogEvent' and 'LogEvents' events.
    /// </summary>
    public async void NaglesAlgorithm()
    {
        // This is an async void method, so nothing outside sees its failures; the catch below is
        // the only place they surface.
        try
        {
            // initialize the queue to be empty
            List<Tuple<Level, string>> logMessages = null;
            
            // keep processing log messages while the server is running
            while (!signalClose)
            {
                // if the queue was empty this will continue to aggregate new enqueued events
                while (queue.TryDequeue(out Tuple<Level, string> e))
                {
                    // The list is created lazily so a cycle with no queued messages allocates
                    // nothing and skips the publish step entirely.
                    if (logMessages is null)
                    {
                        logMessages = new List<Tuple<Level, string>>();
                    }

                    // Messages are drained in arrival order, so levels and messages stay paired by
                    // index when split into arrays below.
                    logMessages.Add(e);
                }

                // A null list means the queue was empty this cycle, so no event is fired.
                if (!(logMessages is null))
                {
                    // but only do something if there is something to do with it
                    if (logMessages.Count == 1)
                    {
                        // optimization:  single message event delegate for our legacy clients
                        var e = logMessages[0];
                        // The batch is released before publishing so messages queued during the
                        // send start a fresh batch on the next cycle.
                        logMessages = null;

                        // A lone message is sent through the singular event, sparing subscribers
                        // an array wrapper; with a 200 ms delay, a burst of three messages arrives
                        // as one LogEvents call instead.
                        FireEventSubscriptions(nameof(LogEvent), new object[] { (byte)e.Item1, e.Item2 }, sender: null, sendImmediately: true);
                    }
                    else if (logMessages.Count > 1)
                    {
                        // optimization:  multiple message event delegate
                        var levels = logMessages.Select(i => i.Item1).ToArray();
                        // Both arrays are built from the same list, so index i of levels is the
                        // level of index i of messages.
                        var messages = logMessages.Select(i => i.Item2).ToArray();

                        logMessages = null;

                        // Batches are sent immediately, as the delay below already spaces them at
                        // about 200 ms.
                        FireEventSubscriptions(nameof(LogEvents), new object[] { levels, messages }, sender: null, sendImmediately: true);
                    }
                    else
                    {
                        // no implementation.  avoid memory leaks
                        logMessages = null;
                    }
                }

                // get back to work
                await Task.Delay(SUBSCRIPTION_INTERVAL);
            }

            // shutdown
            Log(Level.Notification, $"NaglesAlgorithm thread shutdown.");
        }
        catch(Exception ex)
        {
            Log(Level.Error, $"NaglesAlgorithm thread error: {ex.Message}");
        }
    }
}
