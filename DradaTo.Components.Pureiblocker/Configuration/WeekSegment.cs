using System;

namespace DradaTo.Components.Pureiblocker.Configuration {
    /// <summary>
    /// The week's schedule: one TimeSegment a day (Sunday first, as DayOfWeek counts) and one an hour
    /// of the day. A moment is allowed when both its day and its hour are active; a new week allows
    /// every hour. The segments are arrays so that XmlSerializer replaces them instead of adding to
    /// the ones made here.
    /// </summary>
    public class WeekSegment {
        private TimeSegment[] m_aDays;
        private TimeSegment[] m_aHours;

        public TimeSegment[] Days {
            get { return m_aDays; }
            set { m_aDays = value; }
        }

        public TimeSegment[] Hours {
            get { return m_aHours; }
            set { m_aHours = value; }
        }

        public WeekSegment() {
            m_aDays = new TimeSegment[7];
            for (int i = 0; i < m_aDays.Length; i++) {
                m_aDays[i] = new TimeSegment();
                m_aDays[i].Caption = ((DayOfWeek)i).ToString();
            }
            m_aHours = new TimeSegment[24];
            for (int i = 0; i < m_aHours.Length; i++) {
                m_aHours[i] = new TimeSegment();
                m_aHours[i].Caption = i.ToString("00") + ":00";
            }
        }

        /// <summary> True when access is allowed at that moment. </summary>
        public bool CheckState(DateTime dtMoment) {
            return m_aDays[(int)dtMoment.DayOfWeek].Active && m_aHours[dtMoment.Hour].Active;
        }
    }

    /// <summary> A length of time, such as the daily time limit, kept in a form XmlSerializer saves. </summary>
    public class TimeSpanSegment {
        private int m_iHours;
        private int m_iMinutes;
        private int m_iSeconds;

        public int Hours {
            get { return m_iHours; }
            set { m_iHours = value; }
        }

        public int Minutes {
            get { return m_iMinutes; }
            set { m_iMinutes = value; }
        }

        public int Seconds {
            get { return m_iSeconds; }
            set { m_iSeconds = value; }
        }

        public TimeSpanSegment() {
        }

        public TimeSpanSegment(int iHours, int iMinutes, int iSeconds) {
            m_iHours = iHours;
            m_iMinutes = iMinutes;
            m_iSeconds = iSeconds;
        }

        public TimeSpan ToTimeSpan() {
            return new TimeSpan(m_iHours, m_iMinutes, m_iSeconds);
        }
    }
}
