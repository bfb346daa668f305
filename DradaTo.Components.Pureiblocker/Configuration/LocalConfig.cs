using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;
using DradaTo.Components.Pureiblocker.Controls;
using DradaTo.Components.Pureiblocker.Logging;

namespace DradaTo.Components.Pureiblocker.Configuration {
    #region Sub-Structures
    /// <summary> A single segment of internet useage that can either be permitted or banned </summary>
    public class TimeSegment {
        /// <summary> Determines if the time or date segment is permitted or banned </summary>
        private bool m_bActive;
        /// <summary> The Caption or Title of the time segment e.g. "Monday", "Late Evening" </summary>
        private string m_sCaption;

        /// <summary> Determines if the time or date segment is permitted or banned </summary>
        public bool Active {
            get { return m_bActive; }
            set { m_bActive = value; }
        }

        /// <summary> The Caption or Title of the time segment e.g. "Monday", "Late Evening" </summary>
        public string Caption {
            get { return m_sCaption; }
            set { m_sCaption = value; }
        }

        /// <summary>
        /// New segments start active.
        /// </summary>
        public TimeSegment() {
            m_bActive = true;
        }
    }
    #endregion

    public class LocalConfig {

        private WeekSegment m_weekPlan;
        /// <summary> Is Time Limiting enabled for this user? </summary>
        private bool m_bInternetLimited;
        /// <summary> Is Scheduling enabled for this user? </summary>
        private bool m_bInternetScheduled;
        /// <summary> If filtering this is the index of the set of websites you are permitted or banned from. </summary>
        private int m_iInternetProtectionLevel;
        /// <summary> Daily Time allowance for this user if time limiting is enabled </summary>
        private TimeSpanSegment m_timeInternetTimeLimit;
        /// <summary> The list of permitted websties </summary>
        private List<string> m_listCustomAllowedDomains;
        /// <summary> The list of website which are barred from being viewed </summary>
        private List<string> m_listCustomBannedDomains;
        private List<ApplicationDetail> m_listApplications;
        private List<string> m_listTriggerWords;
        private EventLogger m_eventLogger;
        private bool m_bMonitoringEnabled;
        private bool m_bPersonalProtection;
        private List<string> m_listPersonalDetailsParsed;
        private List<string> m_listPersonalDetails;

        public bool PersonalDataProtection {
            get { return m_bPersonalProtection; }
            set { m_bPersonalProtection = value; }
        }

        public bool MonitoringEnabled {
            get { return m_bMonitoringEnabled; }
            set { m_bMonitoringEnabled = value; }
        }

        public List<string> PersonalDetails {
            get { return m_listPersonalDetails; }
            set { m_listPersonalDetails = value; }
        }

        public List<string> PersonalDetailsParsed {
            get { return m_listPersonalDetailsParsed; }
            set { m_listPersonalDetailsParsed = value; }
        }

        /// <summary>
        /// Rebuilds the match list from the current user's details in
        /// ConfigManager.GlobalConfiguration, which must already be loaded. The list is cleared
        /// first, so repeated calls never pile up duplicates. Entries that match none of the three
        /// shapes below are dropped.
        /// </summary>
        public void UpdatePersonalInformation() {
            string sParsedElement;
            double dNumeric;

            m_listPersonalDetailsParsed.Clear();

            foreach (string sDetails in ConfigManager.GlobalConfiguration.CurrentUser.Config.PersonalDetails) {
                sParsedElement = sDetails.ToUpper();
                // A number stored in its international form (+44...) is taken in its national form
                // (0...), from which the variants below are made.
                if (sParsedElement.StartsWith("+44")) {
                    sParsedElement = "0" + sParsedElement.Substring(3);
                }
                // A 16-digit number is added whole and as its four 4-digit groups, so a number
                // typed in groups still matches. For example, "1234567812345678" also adds "1234",
                // "5678", "1234" and "5678".
                if ((sParsedElement.Length == 16) && (Double.TryParse(sParsedElement, out dNumeric))) {
                    m_listPersonalDetailsParsed.Add(sParsedElement);
                    m_listPersonalDetailsParsed.Add(sParsedElement.Substring(0, 4));
                    m_listPersonalDetailsParsed.Add(sParsedElement.Substring(4, 4));
                    m_listPersonalDetailsParsed.Add(sParsedElement.Substring(8, 4));
                    m_listPersonalDetailsParsed.Add(sParsedElement.Substring(12, 4));
                } else if ((sParsedElement.Length >= 10) && (sParsedElement.Length <= 14) && (Double.TryParse(sParsedElement, out dNumeric))) {
                    m_listPersonalDetailsParsed.Add(sParsedElement);
                    m_listPersonalDetailsParsed.Add("+44" + sParsedElement.Substring(1));
                    m_listPersonalDetailsParsed.Add("+44" + sParsedElement.Substring(1, 4) + " " + sParsedElement.Substring(5));
                    m_listPersonalDetailsParsed.Add(sParsedElement.Substring(0, 5) + " " + sParsedElement.Substring(5));
                    m_listPersonalDetailsParsed.Add(sParsedElement.Substring(5));
                } else if (((sParsedElement.IndexOf("@") > 0) && (sParsedElement.IndexOf(".") > 0))) {
                    m_listPersonalDetailsParsed.Add(sParsedElement);
                }
            }
        }

        /// <summary> Monitors Internet Activity </summary>
        public EventLogger EventLogger {
            get { return m_eventLogger; }
            set { m_eventLogger = value; }
        }

        public List<string> TriggerWords {
            get { return m_listTriggerWords; }
            set { m_listTriggerWords = value; }
        }

        /// <summary> Specifically banned Websites </summary>
        public List<string> CustomBannedDomains {
            get { return m_listCustomBannedDomains; }
            set { m_listCustomBannedDomains = value; }
        }

        /// <summary> Specifically permitted Websites </summary>
        public List<string> CustomAllowedDomains {
            get { return m_listCustomAllowedDomains; }
            set { m_listCustomAllowedDomains = value; }
        }

        /// <summary> The collection of internet segments permitted or banned </summary>
        public TimeSpanSegment InternetTimeLimit {
            get { return m_timeInternetTimeLimit; }
            set { m_timeInternetTimeLimit = value; }
        }

        /// <summary> List of all stand-alone applications that we are policing </summary>
        public List<ApplicationDetail> Applications {
            get { return m_listApplications; }
            set { m_listApplications = value; }
        }

        /// <summary> Enabled when you want the restricted times or restricted days to be applied to the internet </summary>
        public bool InternetScheduled {
	        get { return m_bInternetScheduled;}
	        set { m_bInternetScheduled = value;}
        }

        /// <summary> Control the planning of internet usage </summary>
        public WeekSegment InternetSchedule {
	        get { return m_weekPlan;}
	        set { m_weekPlan = value;}
        }

        public int InternetProtectionLevel {
            get { return m_iInternetProtectionLevel; }
            set { m_iInternetProtectionLevel = value; }
        }

        public bool InternetTimeLimited {
            get { return m_bInternetLimited; }
            set { m_bInternetLimited = value; }
        }

        /// <summary>
        /// Every list is created here, so the getters return null only if a setter assigns null.
        /// Monitoring starts on, and personal data protection, scheduling and time limiting start
        /// off.
        /// </summary>
        public LocalConfig() {
            m_iInternetProtectionLevel = 4;
            m_bMonitoringEnabled = true;
            m_bPersonalProtection = false;
            m_bInternetScheduled = false;
            m_bInternetLimited = false;
            m_weekPlan = new WeekSegment();
            m_timeInternetTimeLimit = new TimeSpanSegment(1, 0, 0);
            m_listCustomAllowedDomains = new List<string>();
            m_listCustomBannedDomains = new List<string>();
            m_listApplications = new List<ApplicationDetail>();
            m_listTriggerWords = new List<string>();
            m_eventLogger = new EventLogger();

            m_listPersonalDetails = new List<string>();
            m_listPersonalDetailsParsed = new List<string>();
        }
    }
}
