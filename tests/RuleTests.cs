using System.Linq;
using ALVALIX.Analytics;
using ALVALIX.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALVALIX.Tests
{
    public class PoolTests
    {
        [Fact]
        public void RefusesForeignObjectsAndHandsBackTheLatestReturnedReset()
        {
            // An event made with new was never handed out by the pool, so returning it must leave
            // Count unchanged.
            var countBefore = PureCSharpPool<CallStackAnalyticsEvent>.Count;
            PureCSharpPool<CallStackAnalyticsEvent>.Return(new CallStackAnalyticsEvent());
            Assert.Equal(countBefore, PureCSharpPool<CallStackAnalyticsEvent>.Count);

            var first = PureCSharpPool<CallStackAnalyticsEvent>.GetFromPool();
            var latest = PureCSharpPool<CallStackAnalyticsEvent>.GetFromPool();
            latest.event_message = "level won";
            latest.client_time = 5;
            // Returned in the order first, latest. The next GetFromPool must hand back latest,
            // with its fields reset to "" and 0.
            PureCSharpPool<CallStackAnalyticsEvent>.Return(first);
            PureCSharpPool<CallStackAnalyticsEvent>.Return(latest);

            var handedOut = PureCSharpPool<CallStackAnalyticsEvent>.GetFromPool();
            Assert.Same(latest, handedOut);
            Assert.Equal("", handedOut.event_message);
            Assert.Equal(0, handedOut.client_time);
        }

        [Fact]
        public void GrowsPastItsCapacityAndResets()
        {
            // Called first, so Capacity is the base size whatever earlier tests took. Taking one
            // more than that forces growth: with a capacity of 8, nine are taken, and the capacity
            // is expected to become 16 with a count of 9.
            PureCSharpPool<CallStackAnalyticsEvent>.ResetPool();
            var capacity = PureCSharpPool<CallStackAnalyticsEvent>.Capacity;
            var taken = Enumerable.Range(0, capacity + 1).Select(_ => PureCSharpPool<CallStackAnalyticsEvent>.GetFromPool()).ToList();
            taken.ForEach(PureCSharpPool<CallStackAnalyticsEvent>.Return);

            Assert.Equal(capacity * 2, PureCSharpPool<CallStackAnalyticsEvent>.Capacity);
            Assert.Equal(capacity + 1, PureCSharpPool<CallStackAnalyticsEvent>.Count);

            // Resetting must restore the base capacity and drop all pooled objects.
            PureCSharpPool<CallStackAnalyticsEvent>.ResetPool();
            Assert.Equal(capacity, PureCSharpPool<CallStackAnalyticsEvent>.Capacity);
            Assert.Equal(0, PureCSharpPool<CallStackAnalyticsEvent>.Count);
        }

        [Fact]
        public void ReturnedBatchReturnsItsEventsToTheirPool()
        {
            var batch = PureCSharpPool<LoggerAnalyticsBatch>.GetFromPool();
            var analyticsEvent = PureCSharpPool<CallStackAnalyticsEvent>.GetFromPool();
            analyticsEvent.event_message = "level started";
            batch.AddEvent(analyticsEvent);
            var countBefore = PureCSharpPool<CallStackAnalyticsEvent>.Count;

            // Returning a batch must also return its pooled event, so the event pool grows by one,
            // the event is reset and the batch is emptied.
            PureCSharpPool<LoggerAnalyticsBatch>.Return(batch);

            Assert.Equal(countBefore + 1, PureCSharpPool<CallStackAnalyticsEvent>.Count);
            Assert.Equal("", analyticsEvent.event_message);
            Assert.Equal(0, batch.Count);
        }
    }

    public class BatchTests
    {
        [Fact]
        public void ApplyOtherBatchMovesTheEventsAndKeepsTheHigherFailedCount()
        {
            var batch = PureCSharpPool<LoggerAnalyticsBatch>.GetFromPool();
            batch.AddEvent(new BaseAnalyticsEvent());
            var other = PureCSharpPool<LoggerAnalyticsBatch>.GetFromPool();
            other.AddEvent(new BaseAnalyticsEvent());
            other.AddEvent(new BaseAnalyticsEvent());
            other.OnBatchFailed();
            other.OnBatchFailed();

            // The events move across, 1 + 2 = 3, and the failure count becomes the larger of 0 and
            // 2. The other batch is left with neither events nor failures.
            batch.ApplyOtherBatch(other);

            Assert.Equal(3, batch.Count);
            Assert.Equal(2, batch.FailedAttempts);
            Assert.Equal(0, other.Count);
            Assert.Equal(0, other.FailedAttempts);
        }

        [Fact]
        public void ConvertEventsRebuildsLogsWithTheLoggerOutsideThePayload()
        {
            var batch = new LoggerAnalyticsBatch();
            batch.AddEvent(new CallStackAnalyticsEvent { logger = "game", event_message = "level won", client_time = 7 });

            batch.ConvertEvents();
            // Called twice, yet one log remains, so the logs are rebuilt from the events rather
            // than added to. The logger goes into the log and not into the event's JSON.
            batch.ConvertEvents();

            var log = Assert.Single(batch.logs);
            Assert.Equal("game", log.logger);
            Assert.Contains("\"event_message\":\"level won\"", log.analytics_event);
            Assert.Contains("\"client_time\":7", log.analytics_event);
            Assert.DoesNotContain("logger", log.analytics_event);
        }
    }

    public class ModeTests
    {
        private class IdEvent : BaseAnalyticsEvent
        {
            public IDType Type;
            /// <summary>
            /// Lets a test choose the ID type that CheckIfIDPresent looks at.
            /// </summary>
            public override IDType GetIDType() => Type;
        }

        /// <summary>
        /// flag is the position, among the four presence arguments, of the ID that the type needs.
        /// For GAME_SPECIFIC_RID, flag 1 gives (false, true, false, false), which must pass, and
        /// (true, false, true, true), which must not. NO_ID_NEEDED passes with all four false.
        /// </summary>
        [Theory]
        [InlineData(IDType.OCULUS_PLATFORM, 0)]
        [InlineData(IDType.GAME_SPECIFIC_RID, 1)]
        [InlineData(IDType.PLATFORM_ACCOUNT_ID, 2)]
        [InlineData(IDType.GAME_SPECIFIC_ID, 3)]
        public void CheckIfIDPresentLooksOnlyAtTheIdOfTheEventsType(IDType type, int flag)
        {
            // Never initialized: the check works without IDs or a server.
            var manager = new AnalyticsManager();
            var analyticsEvent = new IdEvent { Type = type };
            var onlyIt = new bool[4];
            onlyIt[flag] = true;
            var allOthers = onlyIt.Select(present => !present).ToArray();

            Assert.True(manager.CheckIfIDPresent(analyticsEvent, onlyIt[0], onlyIt[1], onlyIt[2], onlyIt[3]));
            Assert.False(manager.CheckIfIDPresent(analyticsEvent, allOthers[0], allOthers[1], allOthers[2], allOthers[3]));
            Assert.True(manager.CheckIfIDPresent(new IdEvent { Type = IDType.NO_ID_NEEDED }, false, false, false, false));
        }

        [Fact]
        public void ModeRulesFromInitializationToShutdown()
        {
            var manager = new AnalyticsManager();
            // Before initialization, setting a mode is ignored.
            manager.SetSystemMode(AnalyticsSystemModeEnum.ACTIVE);
            Assert.Equal(AnalyticsSystemModeEnum.UNINITIALIZED, manager.GetActiveMode());

            // An empty token gives PAUSED whatever the starting mode. The token then switches the
            // manager to the starting mode, here DISABLED.
            manager.InitializeAnalytics("", "game", startingMode: AnalyticsSystemModeEnum.DISABLED);
            Assert.Equal(AnalyticsSystemModeEnum.PAUSED, manager.GetActiveMode());
            manager.SetOculusAuthToken("token");
            Assert.Equal(AnalyticsSystemModeEnum.DISABLED, manager.GetActiveMode());

            manager.Shutdown();
            Assert.Equal(AnalyticsSystemModeEnum.UNINITIALIZED, manager.GetActiveMode());
            // After Shutdown the manager can be initialized again. Without a starting mode it
            // becomes ACTIVE.
            manager.InitializeAnalytics("token", "game");
            Assert.Equal(AnalyticsSystemModeEnum.ACTIVE, manager.GetActiveMode());
            manager.Shutdown();
        }
    }
}
