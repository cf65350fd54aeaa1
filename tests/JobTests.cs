using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ALVALIX.Analytics;
using ALVALIX.Networking;
using ALVALIX.Web;
using Newtonsoft.Json.Linq;
using OculusStudios.MetaNetworking.Utils;
using Xunit;
using static ALVALIX.Tests.GraphApiServer;

namespace ALVALIX.Tests
{
    /// <summary>
    /// The jobs of the manager, through its own DefaultRequestSender and REST, against the graph API
    /// stand-in, with FixedUpdate ticked as the engine does.
    /// </summary>
    public class JobTests : IDisposable
    {
        private static readonly string IdPath = "/" + WebSettings.IDRetrievalEndpointString;
        private static readonly string EventsPath = "/" + WebSettings.AnalyticsLoggingEndpoint;
        private readonly List<AnalyticsManager> _managers = new List<AnalyticsManager>();
        /// <summary>
        /// Taken once per test instance; Lines and Posted only search output from this index on.
        /// </summary>
        private readonly int _from = LineCount;

        /// <summary>
        /// The manager is added to _managers before it is initialized, so Dispose still finds it if
        /// the test fails later.
        /// </summary>
        private AnalyticsManager Start(string token = Token, string logger = "game", IRequestSender requestSender = null)
        {
            var manager = new AnalyticsManager();
            _managers.Add(manager);
            manager.SetGraphApiBaseUrl(Url);
            manager.InitializeAnalytics(token, logger, 0, requestSender: requestSender);
            return manager;
        }

        public void Dispose()
        {
            // The replies to the last posts arrive first: a reply that comes while Shutdown runs
            // can find the batching thread already gone.
            Thread.Sleep(300);
            // Only managers that are still initialized are shut down.
            foreach (var manager in _managers.Where(m => m.GetActiveMode() != AnalyticsSystemModeEnum.UNINITIALIZED))
                manager.Shutdown();
        }

        /// <summary>
        /// The condition is checked before every tick, so it returns true at once, without ticking,
        /// if it already holds. The 20 ms sleep matches the engine's 50 Hz fixed step, so 10
        /// seconds is about 500 ticks. Tests that pass a condition that is always false use this as
        /// a timed run of ticks and ignore the result.
        /// </summary>
        private static bool Tick(AnalyticsManager manager, Func<bool> until, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!until())
            {
                if (DateTime.UtcNow > end)
                    return false;
                manager.FixedUpdate();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// An answered ID request is recognised by a non-empty platform user ID.
        /// </summary>
        private static bool HasIds(AnalyticsManager manager) => !string.IsNullOrEmpty(manager.GetPlatformUserID());

        /// <summary>
        /// A substring match, so it finds both "log &lt;logger&gt;" lines and an event message
        /// inside a posted payload.
        /// </summary>
        private bool Posted(string text) => Lines(text, _from).Count > 0;

        private static CallStackAnalyticsEvent NewCallStackEvent()
        {
            var analyticsEvent = PureCSharpPool<CallStackAnalyticsEvent>.GetFromPool();
            analyticsEvent.event_message = Guid.NewGuid().ToString("N");
            return analyticsEvent;
        }

        private static JObject Payload(string line) => JObject.Parse(line.Substring(line.IndexOf('{')));

        [Fact]
        public void IdsAreFetchedWithATokenAndTheRidIsReplacedOnReset()
        {
            var manager = Start();
            Assert.True(Tick(manager, () => HasIds(manager)));
            Assert.EndsWith($"rid={manager.GetGameSpecificRID()} platform_rid={manager.GetPlatformRID()} " +
                            $"platform_account_id={manager.GetPlatformUserID()} game_specific_id={manager.GetGameSpecificID()}",
                Lines("ids ", _from).Last().Text);

            var rid = manager.GetGameSpecificRID();
            var platformUserId = manager.GetPlatformUserID();
            manager.ResetAnalyticsId();
            // An empty rid does not count as replaced.
            Assert.True(Tick(manager, () => !string.IsNullOrEmpty(manager.GetGameSpecificRID()) && manager.GetGameSpecificRID() != rid));
            Assert.Equal(platformUserId, manager.GetPlatformUserID());
        }

        [Fact]
        public void WithoutATokenIdsWaitForSetOculusAuthToken()
        {
            var manager = Start(token: "");
            Tick(manager, () => false, 0.5);
            Assert.Equal(AnalyticsSystemModeEnum.PAUSED, manager.GetActiveMode());
            Assert.False(HasIds(manager));

            manager.SetOculusAuthToken(Token);
            Assert.True(Tick(manager, () => HasIds(manager)));
        }

        [Fact]
        public void EventsWaitForTheirIdAndArePostedWithTheirFields()
        {
            var manager = Start();
            // The call-stack event needs an ID before it can be posted. The BaseAnalyticsEvent
            // with its own logger needs none.
            var needsId = NewCallStackEvent();
            var needsNoIdLogger = Guid.NewGuid().ToString("N");
            manager.SendAnalyticsEvent(needsId);
            manager.SendAnalyticsEvent(new BaseAnalyticsEvent { logger = needsNoIdLogger });

            var message = needsId.event_message;
            Assert.True(Tick(manager, () => Posted(message) && Posted("log " + needsNoIdLogger)));
            var posted = Lines(message, _from).Single().Text;
            // Without a logger of its own, the event is logged under "game", the logger Start
            // gives the manager.
            Assert.StartsWith("log game {", posted);
            var payload = Payload(posted);
            Assert.Equal(manager.GetPlatformUserID(), (string)payload["user_id"]);
            Assert.Equal(manager.GetSessionId(), (string)payload["session_id"]);
            Assert.Equal("editor", (string)payload["build_id"]);
            Assert.Equal("dev", (string)payload["environment"]);
        }

        [Fact]
        public void ThreadedEventSentBeforeTheIdIsPostedOnceTheIdArrives()
        {
            var manager = Start();
            var threaded = NewCallStackEvent();
            var message = threaded.event_message;
            // isThreaded is sent before any tick, so the ID has not been fetched yet. The event
            // must still end up posted with the user ID filled in.
            manager.SendAnalyticsEvent(threaded, isThreaded: true);

            Assert.True(Tick(manager, () => Posted(message)));
            Assert.Equal(manager.GetPlatformUserID(), (string)Payload(Lines(message, _from).Single().Text)["user_id"]);
        }

        [Fact]
        public void EventsSentTogetherShareOneClientTime()
        {
            var manager = Start();
            var sameTime = new List<CallStackAnalyticsEvent> { NewCallStackEvent(), NewCallStackEvent() };
            var messages = sameTime.Select(e => e.event_message).ToList();

            manager.SendMultipleEventsWithSameTimestamp(sameTime);

            Assert.True(Tick(manager, () => messages.All(Posted)));
            var payloads = messages.Select(m => Payload(Lines(m, _from).Single().Text)).ToList();
            // The test expects one client time for both events but a separate session order for
            // each.
            Assert.Equal((int)payloads[0]["client_time"], (int)payloads[1]["client_time"]);
            Assert.NotEqual((int)payloads[0]["session_order"], (int)payloads[1]["session_order"]);
        }

        /// <summary>Answers ID requests at once and holds every batch until the test answers it.</summary>
        private class HeldRequestSender : IRequestSender
        {
            /// <summary>
            /// Every batch is kept here with its success callback. onFail is dropped, so a held
            /// batch never fails.
            /// </summary>
            public readonly ConcurrentQueue<(LoggerAnalyticsBatch Batch, Action<string, LoggerAnalyticsBatch> OnSucceed)> Sent =
                new ConcurrentQueue<(LoggerAnalyticsBatch, Action<string, LoggerAnalyticsBatch>)>();

            public void SendBatchRequest(string oculusGraphURL, string endpoint, LoggerAnalyticsBatch batch, Action<string, LoggerAnalyticsBatch> onSucceed, Action<Exception, FailedPostRequest> onFail) =>
                Sent.Enqueue((batch, onSucceed));

            /// <summary>
            /// Answers synchronously with only a platform account ID of "1" and no batch, so the
            /// manager counts its IDs as present without any network call.
            /// </summary>
            public void SendIdRequest(string oculusGraphURL, string endpoint, GetIdParams idRequest, Action<string, LoggerAnalyticsBatch> onSucceed, Action<Exception, FailedPostRequest> onFail) =>
                onSucceed("{\"platform_account_id\":\"1\"}", null);
        }

        [Fact]
        public void NoFifthSendStartsWhileFourAreUnanswered()
        {
            var sender = new HeldRequestSender();
            var manager = Start(requestSender: sender);
            // Each send gets up to a second of ticks to show up as a new held batch. The fifth
            // wait ends at the deadline with the count still at four.
            for (var sends = 1; sends <= 5; sends++)
            {
                manager.SendAnalyticsEvent(new BaseAnalyticsEvent { logger = "held" });
                Tick(manager, () => sender.Sent.Count == sends, 1);
            }
            Assert.Equal(4, sender.Sent.Count);

            // ToList takes a snapshot, so batches added while they are answered are not iterated.
            // After the four answers, the fifth batch must go out.
            foreach (var (batch, onSucceed) in sender.Sent.ToList())
                onSucceed("{\"success\":true}", batch);
            Assert.True(Tick(manager, () => sender.Sent.Count == 5));
        }

        [Fact]
        public void RefusedTokenRetriesTheIdAfterThreeSecondsAndDropsABatchAfterMoreThanThreeFailures()
        {
            var manager = Start(token: "refused-token");
            manager.SendAnalyticsEvent(new BaseAnalyticsEvent { logger = "refused" });

            Assert.True(Tick(manager, () => Lines("refused " + IdPath, _from).Count >= 2, 8));
            var idRefusals = Lines("refused " + IdPath, _from);
            // The second ID request must come about three seconds after the first. The tenth of a
            // second is slack for tick and print timing.
            Assert.True(idRefusals[1].At - idRefusals[0].At >= TimeSpan.FromSeconds(2.9));
            // One more second of ticks, result ignored. The test expects exactly five refused
            // posts of the batch and none after them.
            Tick(manager, () => false, 1);
            Assert.Equal(5, Lines("refused " + EventsPath, _from).Count);
        }

        [Fact]
        public void BatchAnsweredWithSuccessFalseIsRetried()
        {
            var manager = Start(logger: "");
            manager.SendAnalyticsEvent(new BaseAnalyticsEvent());

            // A second refusal shows that the batch was posted again after the success false
            // answer.
            Assert.True(Tick(manager, () => Lines("refused batch: a log has no logger", _from).Count >= 2));
        }

        [Fact]
        public void PausedStopsTheTickAndDisabledRefusesEvents()
        {
            var manager = Start();
            // The mode is set before any tick, so neither the ID request nor the event may go out
            // during the half second below.
            manager.SetSystemMode(AnalyticsSystemModeEnum.PAUSED);
            manager.SendAnalyticsEvent(new BaseAnalyticsEvent { logger = "paused" });
            Tick(manager, () => false, 0.5);
            Assert.False(HasIds(manager) || Posted("log paused"));

            manager.SetSystemMode(AnalyticsSystemModeEnum.DISABLED);
            // Unlike an empty starting token (see ModeTests), a token given while DISABLED does
            // not change the mode.
            manager.SetOculusAuthToken(Token);
            Assert.Equal(AnalyticsSystemModeEnum.DISABLED, manager.GetActiveMode());
            manager.SendAnalyticsEvent(new BaseAnalyticsEvent { logger = "disabled" });
            // The event held while PAUSED must be posted once the mode is ACTIVE. The one sent
            // while DISABLED must never be posted.
            manager.SetSystemMode(AnalyticsSystemModeEnum.ACTIVE);
            Assert.True(Tick(manager, () => Posted("log paused")));
            Tick(manager, () => false, 0.5);
            Assert.False(Posted("log disabled"));
        }

        [Fact]
        public void ShutdownPostsTheWaitingEventsAndTheManagerStartsAgain()
        {
            var manager = Start();
            manager.SendAnalyticsEvent(new BaseAnalyticsEvent { logger = "before-quit" });
            // No tick follows, so the post must come from the quit itself. WaitFor only reads
            // output.
            manager.OnApplicationQuit();
            Assert.NotNull(WaitFor("log before-quit", _from));
            manager.SetOculusAuthToken(Token);

            // The same manager is initialized again and must post new events as before.
            manager.InitializeAnalytics(Token, "game", 0);
            manager.SendAnalyticsEvent(new BaseAnalyticsEvent { logger = "after-restart" });
            Assert.True(Tick(manager, () => Posted("log after-restart")));
        }

        private class TestUserAgent : IMetaApiUserAgentProvider
        {
            public void SetHeader(HttpRequestHeaders headers) => headers.UserAgent.ParseAdd("AnalyticsTests/1.0");
        }

        [Fact]
        public async Task RequestsCarryTheProvidersHeadersAndQueryParametersFollowTheToken()
        {
            var manager = Start();
            manager.SetMetaApiUserAgentProvider(new TestUserAgent());
            Assert.True(Tick(manager, () => HasIds(manager)));
            Assert.True(Posted($"POST {IdPath} User-Agent: AnalyticsTests/1.0"));

            var query = new Dictionary<string, string> { ["fields"] = "rid", ["note"] = "a b" };
            // Each pair becomes "&key=value", in the dictionary's order, with the space encoded as
            // "+".
            Assert.Equal("&fields=rid&note=a+b", await REST.BuildQueryString(query, false));
            var reply = new TaskCompletionSource<string>();
            REST.PostRequest(WebSettings.IDRetrievalEndpointString, Token, "{\"replace_rid\":false}", null,
                (result, _) => reply.SetResult(result), (e, _) => reply.SetException(e), 1, query);
            Assert.Contains(manager.GetPlatformUserID(), await reply.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void TriggerImmediateSendMergesTheQueuedBatchesAndSendsThem()
        {
            var manager = Start();
            // A batching thread of its own, apart from the manager's, so its queue holds only the
            // two batches added here.
            var batchingThread = new AnalyticsBatchingThread(manager);
            try
            {
                foreach (var logger in new[] { "immediate-1", "immediate-2" })
                {
                    var batch = PureCSharpPool<LoggerAnalyticsBatch>.GetFromPool();
                    batch.AddEvent(new BaseAnalyticsEvent { logger = logger });
                    batchingThread.QueueBatch(batch);
                }

                // The queue must be empty right after the call returns. The posts themselves
                // arrive later, so WaitFor gives them time.
                batchingThread.TriggerImmediateSend();

                Assert.True(batchingThread.IsBatchQueueEmpty());
                Assert.NotNull(WaitFor("log immediate-2", _from));
                Assert.True(Posted("log immediate-1"));
            }
            finally
            {
                // Shut down in finally, so a failed assertion does not leave the thread running.
                batchingThread.Shutdown();
            }
        }
    }
}
