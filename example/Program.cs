// The start: does the engine's part and no more. It creates the manager, points it at a server,
// sends each further argument as an event, ticks FixedUpdate at the engine's fixed 50 Hz for about
// three seconds, and quits.
//   dotnet run --project example -- http://127.0.0.1:5080 TOKEN "level started" "level won"
using System;
using System.Linq;
using System.Threading;
using ALVALIX.Analytics;
using ALVALIX.Networking;
using ALVALIX.Web;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Example GRAPH_API_URL ACCESS_TOKEN [EVENT_MESSAGE ...]");
    return 1;
}

var manager = new AnalyticsManager();
manager.SetGraphApiBaseUrl(args[0]);
manager.InitializeAnalytics(args[1], WebSettings.ALVALIXAnalyticsMigrationFunctionalLoggerName, 1);

foreach (var message in args.Skip(2))
{
    var analyticsEvent = PureCSharpPool<CallStackAnalyticsEvent>.GetFromPool();
    analyticsEvent.event_message = message;
    manager.SendAnalyticsEvent(analyticsEvent);
}

for (var tick = 0; tick < 150; tick++)
{
    manager.FixedUpdate();
    Thread.Sleep(20);
}

manager.OnApplicationQuit();
// The final flush is posted asynchronously; give it time to be answered.
Thread.Sleep(1000);
return 0;
