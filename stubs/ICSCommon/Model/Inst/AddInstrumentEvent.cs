// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using Brimerel.ICSCommon.Model.Basic;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>An instrument logbook event; exactly one of the detail parts is set, as the category says.</summary>
    public class AddInstrumentEvent
    {
        public AddInstrumentEvent()
        {
        }

        /// <summary>An event of the category by the operator, stamped now.</summary>
        public AddInstrumentEvent(EventCategory eventCategory, string operatorName, string operatorPrincipalId)
        {
            EventCategory = eventCategory;
            Operator = operatorName;
            OperatorPrincipalId = operatorPrincipalId;
            EventTimestamp = UnixTimeUtil.UnixTimeNow();
        }

        public EventCategory EventCategory { get; set; }

        /// <summary>Unix time, seconds.</summary>
        public long EventTimestamp { get; set; }
        public string EventValue { get; set; }
        public string Operator { get; set; }
        public string OperatorPrincipalId { get; set; }
        public AddSequenceActivityEventDetail DetailSequence { get; set; }
        public DetailErrorEvent DetailError { get; set; }
        public DetailInstConfigurationEvent DetailInstConfiguration { get; set; }
    }

    public enum EventCategory
    {
        Sequence = 1,
        Error = 2,
        InstrumentConfiguration = 3
    }
}
