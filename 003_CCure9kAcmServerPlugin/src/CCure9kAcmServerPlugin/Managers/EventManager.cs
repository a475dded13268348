using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CCure9kAcmServerPlugin.Identifiers;
using Calbevia.ACMServer.Plugins;
using Calbevia.ACMServer.PluginTools.EventProcessor;
using Calbevia.DotNet.Logging;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Extensions.Collections;
using VideoOS.CCure9k.Client.Model;

namespace CCure9kAcmServerPlugin.Managers
{
    public class EventManager : ACMSEventManager
    {
        private static ILog Logger { get; } = LogManager.GetLogger(typeof(EventManager));

        private long _lastSequenceNumber;
        private long _lastSequenceNumberPreviousEvent;

        public EventManager(AcSystem acmssys)
            : base(acmssys)
        {
        }

        public void CCureWebClient_OnNotifyJournal(object sender, CCureJournalEvent args)
        {
            var processedTimestamp = DateTimeOffset.Now;

            var stopWatch = PerformanceTestingStep.Start();

            
            // Get ACM compatible journal event.
            var acmsJrnlEvent = args.ToAcms();

            if (acmsJrnlEvent != null)
            {
                Logger.Debug("CCureWebClient_OnNotifyJournal() - received '{0}'",
                    acmsJrnlEvent.ToString());

                // Add capture and processing metadata property
                var capturedTimestamp = args.GetCaptureTime();
                var capturedDelta = processedTimestamp - capturedTimestamp;
                var prop = new ACMSProperty(Constants.Properties.Event_PluginCaptureTime, capturedTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"));
                acmsJrnlEvent.Properties.Add(prop);

                // Processed time.
                prop = new ACMSProperty(Constants.Properties.Event_PluginProcessedTime, processedTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"));
                acmsJrnlEvent.Properties.Add(prop);

                // Get the current sequence number, and then update it for the next event
                var seqNum = Interlocked.Increment(ref _lastSequenceNumber);
                prop = new ACMSProperty(Constants.Properties.Event_PluginProcessedSequenceNumber, seqNum.ToString());
                acmsJrnlEvent.Properties.Add(prop);

                // Get the current previous sequence number, and then update it for the next event
                var ptSeqNum = Interlocked.Exchange(ref _lastSequenceNumberPreviousEvent, seqNum);
                prop = new ACMSProperty(Constants.Properties.Event_PluginProcessedPreviousSequenceNumber, ptSeqNum.ToString());
                acmsJrnlEvent.Properties.Add(prop);

                // If performance tracing of event processing time is enabled, add the properties
                if (((AcSystem)ACMSystem).ConfigurationFastAccess.PerformanceMetrics)
                {
                    stopWatch.Stop();

                    // Capture time
                    prop = new ACMSProperty(Constants.Properties.Event_PluginCaptureTime, capturedTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"));
                    acmsJrnlEvent.Properties.Add(prop);

                    prop = new ACMSProperty(Constants.Properties.Event_PluginProcessedTime,
                        processedTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"));
                    acmsJrnlEvent.Properties.Add(prop);

                    // Processing Time
                    long elapsedTicks = stopWatch.ElapsedTicks;
                    TimeSpan timeSpan = new TimeSpan(elapsedTicks);

                    prop = new ACMSProperty("Event_PluginRequestedRuntime", timeSpan.ToString());
                    acmsJrnlEvent.Properties.Add(prop);

                    prop = new ACMSProperty("Event_PluginCaptureToProcessedTimeDelta", capturedDelta.ToString());
                    acmsJrnlEvent.Properties.Add(prop);

                    Logger.Warn("PerformanceTestingStep.Complete() - stopWatch:{0}", stopWatch.ElapsedDebugInfo());
                }

                Logger.Debug("Creating event:'{0}'", acmsJrnlEvent.ToString());

                ACMSystem.FireAcmsEvent(acmsJrnlEvent);
            }
            else
            {
                Logger.Debug("JournalToAcs.ToAcsEvent() returned null");
            }
        }

        public void CCureWebClient_OnNotifyMessages(object sender, CCureMessageEvent args)
        {
            var processedTimestamp = DateTimeOffset.Now;

            var stopWatch = PerformanceTestingStep.Start();

            // Get ACM compatible message event.
           
            var acmsMsgEvent = args.ToAcms();


            if (acmsMsgEvent != null && args.ClassType == "XFEvent" && acmsMsgEvent.Category.Id == AcSystem.CategoryCCureEventActivated.Id)
            {
                var itemTypeId = ItemTypeIdentifier.ItemTypeEvent.ToString();
                var itemId = EventTypeIdentifier.FromACMSId(acmsMsgEvent.EventType.Id).ToIdentifierKey();
                var m = new ACMSEventMatch(itemTypeId, itemId);
                var matches = new[] { new[] { m } };

                var eventMatchList = new ACMSEventMatchList(matches);

                Logger.Debug("CCureWebClient_OnNotifyMessages() - setting event match '{0}'",
                    eventMatchList.ToString());
                
                acmsMsgEvent.EventMatchList = eventMatchList;
            }

            if (acmsMsgEvent != null)
            {
                Logger.Debug("CCureWebClient_OnNotifyMessages() - received '{0}'",
                    acmsMsgEvent.ToString());

                // Add capture and processing metadata property
                var capturedTimestamp = args.GetCaptureTime();
                var capturedDelta = processedTimestamp - capturedTimestamp;
                var prop = new ACMSProperty(Constants.Properties.Event_PluginCaptureTime, capturedTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"));
                acmsMsgEvent.Properties.Add(prop);

                // Processed time.
                prop = new ACMSProperty(Constants.Properties.Event_PluginProcessedTime, processedTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"));
                acmsMsgEvent.Properties.Add(prop);

                // Get the current sequence number, and then update it for the next event
                var seqNum = Interlocked.Increment(ref _lastSequenceNumber);
                prop = new ACMSProperty(Constants.Properties.Event_PluginProcessedSequenceNumber, seqNum.ToString());
                acmsMsgEvent.Properties.Add(prop);

                // Get the current previous sequence number, and then update it for the next event
                var ptSeqNum = Interlocked.Exchange(ref _lastSequenceNumberPreviousEvent, seqNum);
                prop = new ACMSProperty(Constants.Properties.Event_PluginProcessedPreviousSequenceNumber, ptSeqNum.ToString());
                acmsMsgEvent.Properties.Add(prop);

                // If performance tracing of event processing time is enabled, add the properties
                if (((AcSystem)ACMSystem).ConfigurationFastAccess.PerformanceMetrics)
                {
                    stopWatch.Stop();

                    // Capture time
                    prop = new ACMSProperty(Constants.Properties.Event_PluginCaptureTime, capturedTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"));
                    acmsMsgEvent.Properties.Add(prop);

                    prop = new ACMSProperty(Constants.Properties.Event_PluginProcessedTime,
                        processedTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"));
                    acmsMsgEvent.Properties.Add(prop);

                    // Processing Time
                    long elapsedTicks = stopWatch.ElapsedTicks;
                    TimeSpan timeSpan = new TimeSpan(elapsedTicks);

                    prop = new ACMSProperty("Event_PluginRequestedRuntime", timeSpan.ToString());
                    acmsMsgEvent.Properties.Add(prop);

                    prop = new ACMSProperty("Event_PluginCaptureToProcessedTimeDelta", capturedDelta.ToString());
                    acmsMsgEvent.Properties.Add(prop);

                    // Step names for protocol-to-event elements.
                    prop = new ACMSProperty("Event_PluginStepNames",
                        stopWatch.ElapsedMilliseconds.Keys.ToDelimitedString("\r\n"));
                    acmsMsgEvent.Properties.Add(prop);

                    prop = new ACMSProperty("Event_PluginStepTimings",
                        stopWatch.ElapsedMilliseconds.Values.ToDelimitedString("\r\n"));
                    acmsMsgEvent.Properties.Add(prop);

                    Logger.Warn("PerformanceTestingStep.Complete() - stopWatch:{0}", stopWatch.ElapsedDebugInfo());
                }

                Logger.Debug("Creating event:'{0}'", acmsMsgEvent.ToString());

                ACMSystem.FireAcmsEvent(acmsMsgEvent);                
            }
            else
            {
                Logger.Debug("EventReclassificationMessageToAcs.ToAcsEvent() returned null");
            }
        }




        #region ACMSEventManager implementation

        public override void CreateAcmsServerEvent(VideoOS.ACMServer.ServerEvents.ServerErrorState state)
        {
            Logger.Debug("CreateAcmsServerEvent() - Creating CCure '{0}' event.", state);

            var events = new List<ACMSEvent>();

            switch (state)
            {
                case VideoOS.ACMServer.ServerEvents.ServerErrorState.Ok:
                    events.Add(new ACMSEvent(AcSystem.EventTypeServerConnected, string.Empty,
                        DateTimeOffset.UtcNow,
                        null,
                        null));
                    break;
                default:
                    events.Add(new ACMSEvent(AcSystem.EventTypeServerDisconnected, string.Empty,
                        DateTimeOffset.UtcNow,
                        null,
                        null));
                    break;
            }

            ACMSystem.FireAcmsEvents(events);
        }

        public override ACMSEvent QueryState(ACMSEventClientState stateData)
        {
            var evt = stateData.Event;
            var state = stateData.State;
            Logger.Debug("QueryState() - Query of state for event '{0}' with state '{1}'", evt.String(), state);
            return new ACMSEvent(evt, state)
            {
                ExtraEventSearchValues = stateData.ExtraEventSearchValues
            };
        }
        #endregion ACMSEventManager implementation
    }
}
