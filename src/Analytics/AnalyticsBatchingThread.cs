using ALVALIX.Analytics;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ALVALIX.Networking;
using ALVALIX.Web;
using ALVALIX.Utility;
using UnityEngine;
using System.Collections.Concurrent;

namespace ALVALIX.Analytics
{
    // Class that handles the actual batching of our analytics and usage of threads to send them off for better performance
    public class AnalyticsBatchingThread
    {
        /// <summary>
        /// The only worker thread. It runs ThreadedBatchSender and is started at the end of the
        /// constructor.
        /// </summary>
        private readonly Thread _batchingThread;
        /// <summary>
        /// Guards both batch queues and _activeSends. The threaded event queue is concurrent and is
        /// used without it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Auto-reset, so each Set releases one wait of the worker and then closes again. Several
        /// Sets made before the worker wakes count as a single pass.
        /// </summary>
        private readonly AutoResetEvent _batchSendWaitEvent = new AutoResetEvent(false);
        private readonly Queue<LoggerAnalyticsBatch> _newBatchesToSend = new Queue<LoggerAnalyticsBatch>();
        /// <summary>
        /// Holds batches whose FailedAttempts is above zero. The worker takes at most one of these
        /// per wakeup.
        /// </summary>
        private readonly Queue<LoggerAnalyticsBatch> _failedBatchesToRetry = new Queue<LoggerAnalyticsBatch>();
        private ConcurrentQueue<BaseAnalyticsEvent> _unsentThreadedEvents = new ConcurrentQueue<BaseAnalyticsEvent>(); //Threaded calls, kept queued until the id they need to route data properly arrives
        private AnalyticsManager _manager;
        private int _activeSends; //How many batches are currently being sent out
        //Blocking and main thread data
        private int _timeOfLastBatchSend; //When the last batch was sent to be sending anything urgent first
        /// <summary>
        /// Seconds since the epoch, written only by TriggerAsyncSend.
        /// </summary>
        public int TimeOfLastSend { get { return _timeOfLastBatchSend; } }
        private bool _isThreadActive;

        //Set up the threaded send system
        public AnalyticsBatchingThread(AnalyticsManager manager)
        {
            _batchingThread = new Thread(ThreadedBatchSender);
            _manager = manager;
            _isThreadActive = true;
            // Started last so the worker already sees _manager and a true _isThreadActive. If the
            // flag were still false, the loop would exit at once.
            _batchingThread.Start();
        }

        //Clean up our process
        public void Shutdown()
        {
            // Order matters. Clear the flag, then wake the worker so it leaves WaitOne and sees
            // the flag, then Join. The event the worker waits on is disposed only after that.
            _isThreadActive = false;
            _batchSendWaitEvent.Set();
            _batchingThread.Join();
            _batchSendWaitEvent.Dispose();
        }

        //Trigger an async send of the next batch which will cause the message send thread to consume everything currently ready to send as an event
        public void TriggerAsyncSend()
        {
            // Taken before waking the worker, so it marks when the send was requested, not when it
            // finished.
            _timeOfLastBatchSend = DateTimeExtensions.GetSecondsSinceEpoch();
            _batchSendWaitEvent.Set();
        }

        //Trigger an immediate send of batching data. Used in non-threaded events and platform lifecycles as an example
        public void TriggerImmediateSend()
        {
            //Cache weather or not we need to actually send anything out
            LoggerAnalyticsBatch messagesSnapshot = PureCSharpPool<LoggerAnalyticsBatch>.GetFromPool();
            // Only new batches are merged here. Failed batches and threaded events are left for
            // the worker. An empty snapshot goes back to the pool and nothing is sent.
            lock (_lock)
            {
                messagesSnapshot = FlushToSingleBatch(messagesSnapshot);
                if (messagesSnapshot.Count <= 0)
                {
                    PureCSharpPool<LoggerAnalyticsBatch>.Return(messagesSnapshot);
                    return;
                }
            }

            //Send off the event if we have any actual data to send 
            messagesSnapshot.ConvertEvents();
            // Sent on the calling thread, unlike TriggerAsyncSend.
            _manager.SendBatch(messagesSnapshot);
        }

        #region State Getters/Setters
        //Get the number of batches currently being sent
        public int GetActiveSends()
        {
            lock (_lock)
            {
                return _activeSends;
            }
        }

        
        //Gets weather or not there is anything currently on any of our queues
        public bool IsBatchQueueEmpty()
        {
            lock (_lock)
            {
                // All three checks run under one lock, so the two plain queues are read as one
                // view.
                return _newBatchesToSend.Count <= 0 && _failedBatchesToRetry.Count <= 0 && _unsentThreadedEvents.IsEmpty;
            }
        }


        //Denote a batch has entered the send state in a thread safe way
        public void BatchSent()
        {
            lock (_lock)
            {
                // Pair each call with one OnBatchAttempted.
                ++_activeSends;
            }
        }

        //Denote a batch has left the send state in a thread safe way
        public void OnBatchAttempted()
        {
            lock (_lock)
            {
                --_activeSends;
            }
        }

        //Used to queue a bath and put it in the right queue based on if it has failed
        public void QueueBatch(LoggerAnalyticsBatch batch)
        {
            // A batch that has failed before goes to the retry queue. FlushToSingleBatch never
            // drains that queue, so retries are sent alone and never merged with new data.
            lock (_lock)
            {
                //If we have failed attempts it has failed in the past
                if (batch.FailedAttempts > 0)
                {
                    _failedBatchesToRetry.Enqueue(batch);
                }
                else
                {
                    _newBatchesToSend.Enqueue(batch);
                }
            }
        }
        #endregion

        #region Threaded Batching and Send Code
        //Flushes to our inner queue so we always have it (all in a threaded safe way)
        private LoggerAnalyticsBatch FlushToSingleBatch(LoggerAnalyticsBatch batch)
        {
            // Monitor locks are reentrant, so callers that already hold _lock can call this. Each
            // dequeued batch is handed to ApplyOtherBatch, which returns it to the pool.
            lock (_lock)
            {
                while (_newBatchesToSend.Count > 0)
                {
                    batch.ApplyOtherBatch(_newBatchesToSend.Dequeue());
                }
            }

            return batch;
        }

        //Safely add a new threaded message/event to our unsent thread messages queue
        public void QueueThreadedMessage(BaseAnalyticsEvent newEvent)
        {
            _unsentThreadedEvents.Enqueue(newEvent);
        }

        //Thread function for appending our events and being the primary logic for sending off our analytics events
        private async void ThreadedBatchSender()
        {
            //While we are active run this thread
            while (_isThreadActive)
            {
                //Wait until someone calls us so we are not actively looping
                _batchSendWaitEvent.WaitOne();

                //Protect against the corner case where we call shutdown
                if (!_isThreadActive)
                {
                    // Shutdown clears the flag before calling Set, so its wakeup leaves here
                    // without sending.
                    break;
                }

                try
                {
                    // Each pass gathers threaded events first. SendBatchFromThread then adds the
                    // queued new batches and sends everything as one batch.
                    LoggerAnalyticsBatch batchToSend = PureCSharpPool<LoggerAnalyticsBatch>.GetFromPool();
                    batchToSend = CollectThreadedMessagesIntoBatch(batchToSend);
                    SendBatchFromThread(batchToSend);

                    //Try to send a batch that failed on the main send
                    LoggerAnalyticsBatch batchToSendAfterFailure;
                    bool hasFailedBatch;
                    lock (_lock)
                    {
                        // At most one failed batch per wakeup. It is sent without flushing so that
                        // new data is not mixed into a retry.
                        hasFailedBatch = _failedBatchesToRetry.TryDequeue(out batchToSendAfterFailure);
                    }

                    if (hasFailedBatch)
                    {
                        //Set up the retry event
                        SendBatchFromThread(batchToSendAfterFailure, false);
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogError("[Analytics] Exception thrown attempting to send Analytics data: " + e.Message);
                    // Logging and continuing keeps the loop alive for later wakeups.
                    continue; //Dont crash the thread with an exception or we will stop our analytics
                }
            }

            Debug.Log("[Analytics] Closing analytics batching thread");
        }

        //Take in a batch and pull all our existing threaded messages and append them to it
        private LoggerAnalyticsBatch CollectThreadedMessagesIntoBatch(LoggerAnalyticsBatch batchToSend)
        {
            //Collect booleans for if we have them made so we dont hit them millions of times
            bool hasPlatformRID = !string.IsNullOrEmpty(_manager.PlatformRID);
            // Read once per pass. An ID that arrives during the drain is not seen until the next
            // wakeup.
            bool hasGameSpecificRID = !string.IsNullOrEmpty(_manager.GameSpecificRID);
            bool hasPlatformUserID = !string.IsNullOrEmpty(_manager.PlatformUserID);
            bool hasGameSpecificUserID = !string.IsNullOrEmpty(_manager.GameSpecificUserID);

            var waitingForID = new List<BaseAnalyticsEvent>();
            //Attempt to set up our messages data 
            while (_unsentThreadedEvents.TryDequeue(out BaseAnalyticsEvent newEvent))
            {
                //Dont send events if we are missing the required identification
                if (newEvent.EventRequiresAnalyticsID() &&
                    !_manager.CheckIfIDPresent(newEvent, hasPlatformRID, hasGameSpecificRID,
                        hasPlatformUserID, hasGameSpecificUserID))
                {
                    string idType = newEvent.GetIDType().ToString();
                    Debug.LogWarning("[Analytics] Threaded event remains queued because it requires an " + idType + " ID and we dont have one to use.");
                    waitingForID.Add(newEvent);
                    continue;
                }

                //Apply our basic analytics fields under thread to prevent race conditions and also prevent threads from changing timestamps to have them stalled in queue.
                newEvent.ApplyBasicFields(_manager);

                //Take our unsent data and set up message for sending
                batchToSend.AddEvent(newEvent);
            }

            // Requeued after the drain, so a later wakeup takes them once the ID is known.
            waitingForID.ForEach(_unsentThreadedEvents.Enqueue);

            return batchToSend;
        }

        //Pull from the thread safe flag if we should flush and call each batch sender
        private void SendBatchFromThread(LoggerAnalyticsBatch batchToSend, bool shouldFlush = true)
        {
            //Cache weather or not we need to actually send anything out
            lock (_lock)
            {
                // The flush and the empty check share one lock, so no new batch can be queued
                // between them.
                if (shouldFlush)
                {
                    batchToSend = FlushToSingleBatch(batchToSend);
                }

                if (batchToSend.Count <= 0)
                {
                    return;
                }
            }

            //Send off the event if we have any actual data to send 
            batchToSend.ConvertEvents();
            // Conversion and sending happen outside the lock, so a slow send does not block
            // QueueBatch or the state getters.
            _manager.SendBatch(batchToSend);
        }

        #endregion
    }
}
