/*
 * Holds the connection state and call counters of one AceCore session and renders them, with an
 * optional ErrorMsgInfo, as a multi-line diagnostic text. Static members keep one process-wide
 * table of when each command was last sent. AddCommandTime writes to that table and AllowCommand
 * reads it, so a repeat of the same command is refused until more than a minute has passed. The
 * commands pause and play always pass.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AceAddin
{
    /// <summary>
    /// Keep track of AceCore related data
    /// </summary>
     
    public class AceCoreData
    {
        public string CoreUrl { get; set; }
        public string IISUrl { get; set; }
        public string UserId { get; set; }
        public bool IsConnected { get; set; }
        public string SessionId { get; set; }
        public string AppFolder { get; set; }
        public string LoginToken { get; set; }
        public int DataTimerInterval { get; set; }
        public double ThCounter { get; set; }
        public double TCounter { get; set; }
        
        // cached data set count
        public int CachedDataCount { get; set; }

        public double TotalRequestFuncs { get; set; }
        public double TotalReceivFuncs { get; set; }
        
        public double GetDataCalls { get; set; }
        public double AddTopicCalls { get; set; }
        public double RemoveTopicCalls { get; set; }
        public double RequestFuncs { get; set; }
        public double ReceivFuncs { get; set; }

        /// <summary>
        /// Builds the dump line by line: a timestamp with the two counters, then the connection
        /// fields with null shown as the text null, then the call counters, and last the error
        /// block when errmsginfo is given.
        /// </summary>
        public string ToFullString(ErrorMsgInfo errmsginfo) {
            var s = new System.Text.StringBuilder();

            // FFF drops trailing zero digits of the fraction, so half a second prints as .5; the
            // semicolon is part of the literal format.
            s.AppendLine("DisplayTime: " + DateTime.Now.ToString("dd/MM/yy HH:mm:ss.FFF;") + String.Format(" THC={0}, TC={1}", ThCounter, TCounter));
            // The label Dealer shows IISUrl, and CoreUrl follows it under its own label.
            s.AppendLine(String.Format("   Dealer: {0}; CoreUrl: {1}; User: {2};", IISUrl??"null", CoreUrl??"null", UserId??"null"));
            s.AppendLine(String.Format("   Connected:   {0};", IsConnected));
            s.AppendLine(String.Format("   AppFolder:  {0};", AppFolder ?? "null"));
            s.AppendLine(String.Format("   DataTimerInterval:  {0};", DataTimerInterval));
            s.AppendLine(String.Format("   CachedDataCount:   {0};", CachedDataCount));
            s.AppendLine(String.Format("   session=    {0};", SessionId ?? "null"));
            s.AppendLine(String.Format("   LoginToken= {0};", LoginToken ?? "null"));
            s.AppendLine(String.Format("   TRQF={0} ,RQF={1} ,TRCF={2}, RCF={3}, ATC={4}, RTC={5}, GDC={6}", TotalRequestFuncs, RequestFuncs,
                TotalReceivFuncs, ReceivFuncs, AddTopicCalls, RemoveTopicCalls, GetDataCalls));

            if (errmsginfo != null)
                s.AppendLine(errmsginfo.ToFullString());

            return s.ToString();
        }

	    /// <summary>
	    /// Hands out the same dictionary the static helpers use, so entries changed through it also
	    /// change what AllowCommand decides.
	    /// </summary>
	    public static Dictionary<string, DateTime> AceCoreCommandLastTime
	    {
	        get { return m_AceCoreCommandLastTime; }
	    }

        private static Dictionary<string, DateTime> m_AceCoreCommandLastTime = new Dictionary<string, DateTime>();
        /// <summary>
        /// Filled lazily on the first IsImmediateCommand call; entries are lower case because the
        /// command is lower-cased before lookup.
        /// </summary>
        private static readonly HashSet<string> m_ImmediateCommand = new HashSet<string>();
        private static readonly TimeSpan AllowCommandTimeDiff = new TimeSpan(0, 1, 0);
	    private static bool IsImmediateCommand(string cmd)
	    {
	        if (m_ImmediateCommand.Count == 0)
	        {
	            m_ImmediateCommand.Add("pause");
	            m_ImmediateCommand.Add("play");
	        }

	        if (string.IsNullOrEmpty(cmd))
	            return false;

	        // Case-insensitive, so PLAY and Pause both match.
	        return m_ImmediateCommand.Contains(cmd.ToLower());
	    }

	    public static void AddCommandTime(string cmd)
	    {
            if (string.IsNullOrEmpty(cmd))
                return;

	        // Keys keep their case, so Refresh and refresh are tracked separately; a repeat
	        // overwrites the earlier time.
	        AceCoreCommandLastTime[cmd] = DateTime.Now;
	    }

	    public static bool AllowCommand(string cmd)
	    {
            if (string.IsNullOrEmpty(cmd))
                return false;

            if (IsImmediateCommand(cmd))
                return true;

            DateTime v;
            if (!m_AceCoreCommandLastTime.TryGetValue(cmd, out v))
                return true;

	        // Example: a command recorded at 10:00:00 is refused at 10:00:30 because 30 s is not
	        // over one minute, and it is allowed at 10:01:01; exactly one minute is still refused.
	        return (DateTime.Now - v > AllowCommandTimeDiff);
	    }
    }
}
