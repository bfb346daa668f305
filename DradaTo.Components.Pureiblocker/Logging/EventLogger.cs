using System;
using System.Collections.Generic;

namespace DradaTo.Components.Pureiblocker.Logging {
    /// <summary> A logged event that the user's supervisor should see, with the time it happened. </summary>
    public class CriticalEvent {
        private DateTime m_dtTime;
        private string m_sMessage;

        public DateTime Time {
            get { return m_dtTime; }
            set { m_dtTime = value; }
        }

        public string Message {
            get { return m_sMessage; }
            set { m_sMessage = value; }
        }

        public CriticalEvent() {
            m_dtTime = DateTime.Now;
            m_sMessage = string.Empty;
        }

        public CriticalEvent(string sMessage) : this() {
            m_sMessage = sMessage;
        }
    }

    /// <summary> The events logged for one user, saved with the user's configuration. </summary>
    public class EventLogger {
        private List<CriticalEvent> m_listCriticalEvents;

        public List<CriticalEvent> CriticalEvents {
            get { return m_listCriticalEvents; }
            set { m_listCriticalEvents = value; }
        }

        public EventLogger() {
            m_listCriticalEvents = new List<CriticalEvent>();
        }
    }
}
