/*
 * Builds each block page on every read by filling one HTML template with a heading and a sentence.
 * The properties differ only in those two strings, and nothing is cached.
 */
namespace DradaTo.Components.Pureiblocker.Properties {
    /// <summary>
    /// The pages the filter shows in place of what it blocks. PIBPersonalDetails is written into a
    /// JavaScript "..." literal, escaped by the Browser Helper Object's Filter.
    /// </summary>
    internal static class Resources {
        /// <summary>
        /// {0} is the heading and {1} the sentence. A literal brace added here must be written {{
        /// or }}, because string.Format parses this template. Its attribute uses single quotes, so
        /// the template adds no double quotes of its own.
        /// </summary>
        private const string m_csPAGE = "<html><head><title>Pureiblocker</title></head><body style='font-family:sans-serif'><h2>{0}</h2><p>{1}</p></body></html>";

        internal static string PIBInternetAmbiguious {
            get { return string.Format(m_csPAGE, "Ambiguous Site Blocked", "This site may not be suitable, so Pureiblocker has blocked it."); }
        }

        internal static string PIBInternetBanned {
            get { return string.Format(m_csPAGE, "Banned Site Blocked", "This site is not suitable, so Pureiblocker has blocked it."); }
        }

        internal static string PIBInternetUnknown {
            get { return string.Format(m_csPAGE, "Unknown Site Blocked", "Pureiblocker could not check this site, so it has been blocked. Please try again later."); }
        }

        internal static string PIBInternetPending {
            get { return string.Format(m_csPAGE, "Pending Site Blocked", "This site has not been rated yet. It has been sent for rating; please try again later."); }
        }

        internal static string PIBInternetAccess {
            // The access, schedule and limit pages share one heading and differ only in the
            // sentence.
            get { return string.Format(m_csPAGE, "Internet Access Denied", "Internet access is turned off."); }
        }

        internal static string PIBInternetSchedule {
            get { return string.Format(m_csPAGE, "Internet Access Denied", "Internet access is not allowed at this time."); }
        }

        internal static string PIBInternetLimit {
            get { return string.Format(m_csPAGE, "Internet Access Denied", "Today's Internet time limit has been reached."); }
        }

        internal static string PIBPersonalDetails {
            get { return string.Format(m_csPAGE, "Personal Details Blocked", "This page asked for personal details that you are not allowed to give out."); }
        }
    }
}
