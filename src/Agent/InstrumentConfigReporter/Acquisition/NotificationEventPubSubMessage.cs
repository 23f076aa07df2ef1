/*
 * Carries an event's type name and its untyped arguments through the event queue. Both are set
 * once in the constructor and cannot be changed from outside afterwards.
 */
namespace Agent.InstrumentConfigReporter.Acquisition
{
    class NotificationEventPubSubMessage
    {
        public string EventId
        {
            get;
            private set;
        }

        public object EventArgs
        {
            get;
            private set;
        }

        public NotificationEventPubSubMessage(string eventId, object eventArgs)
        {
            EventId = eventId;
            EventArgs = eventArgs;
        }
    }
}
