/*
 * Keeps the latest message for each kind of AceCore failure or event and renders them as one
 * indented block, which AceCoreData.ToFullString appends to its dump. Most setters pass the value
 * through ToLogMsg, which prefixes the current local time, so the getter returns the stamped text
 * rather than what was assigned. LastReqDataErr and LastRecvDataErr are stored unchanged. Each
 * field starts empty, and each assignment replaces the previous message.
 */
namespace AceAddin
{
    public class ErrorMsgInfo
    {
        /// <summary>
        /// Reading back gives the stamp, a space, then the assigned text, so assigning timeout
        /// later reads as the time followed by timeout.
        /// </summary>
        public string LastExError { get { return m_LastExError; } set { m_LastExError = ToLogMsg(value); } }
        public string LastSetVerbose { get { return m_LastSetVerbose; } set { m_LastSetVerbose = ToLogMsg(value); } }
        public string InitCoreServ { get { return m_InitCoreServ; } set { m_InitCoreServ = ToLogMsg(value); } }
        public string LoginError { get { return m_LoginError; } set { m_LoginError = ToLogMsg(value); } }
        public string OpenServiceClient { get { return m_OpenServiceClient; } set { m_OpenServiceClient = ToLogMsg(value); } }
        public string RefreshToken { get { return m_RefreshToken; } set { m_RefreshToken = ToLogMsg(value); } }
        public string ServiceFailed { get { return m_ServiceFailed; } set { m_ServiceFailed = ToLogMsg(value); } }
        public string SessionLogin { get { return m_SessionLogin; } set { m_SessionLogin = ToLogMsg(value); } }
        public string DataTimerError { get { return m_DataTimerError; } set { m_DataTimerError = ToLogMsg(value); } }
        public string LastRecvNaValue { get { return m_LastRecvNaValue; } set { m_LastRecvNaValue = ToLogMsg(value); } }
        public string LastRetNaValue { get { return m_LastRetNaValue; } set { m_LastRetNaValue = ToLogMsg(value); } }
        /// <summary>
        /// Unlike the properties above, these two keep the value exactly as assigned, null
        /// included, with no time stamp.
        /// </summary>
        public string LastReqDataErr { get { return m_LastReqDataErr; } set { m_LastReqDataErr = value; } }
        public string LastRecvDataErr { get { return m_LastRecvDataErr; } set { m_LastRecvDataErr = value; } }


        private string m_LastExError = string.Empty;
        private string m_LastSetVerbose = string.Empty;
        private string m_InitCoreServ = string.Empty;
        private string m_LoginError = string.Empty;
        private string m_OpenServiceClient = string.Empty;
        private string m_RefreshToken = "";
        private string m_ServiceFailed = "";
        private string m_SessionLogin = "";
        private string m_DataTimerError = "";
        private string m_LastRecvNaValue = string.Empty;
        private string m_LastRetNaValue = string.Empty;
        private string m_LastReqDataErr = string.Empty;
        private string m_LastRecvDataErr = string.Empty;

        /// <summary>
        /// Null becomes the text null, so a stamped property never holds null; an empty input still
        /// yields the stamp followed by a space.
        /// </summary>
        private static string ToLogMsg(string s)
        {
            return System.DateTime.Now.ToString("dd/MM/yy HH:mm:ss.FFF") + " " + (s == null ? "null" : s);
        }

        /// <summary>
        /// The last two print under the labels LastRequestError and LastReceiveError; a null in
        /// either of those unstamped properties formats as empty text.
        /// </summary>
        public string ToFullString() {
            var s = new System.Text.StringBuilder();
            s.AppendLine(string.Format("   LastExError:    {0}; ", LastExError));
            s.AppendLine(string.Format("   LastSetVerbose: {0}; ", LastSetVerbose));
            s.AppendLine(string.Format("   InitCoreServ:   {0}; ", InitCoreServ));
            s.AppendLine(string.Format("   LoginError:     {0};", LoginError));
            s.AppendLine(string.Format("   OpenServiceClient:  {0}; ", OpenServiceClient));
            s.AppendLine(string.Format("   RefreshToken:   {0}; ", RefreshToken));
            s.AppendLine(string.Format("   ServiceFailed:  {0}; ", ServiceFailed));
            s.AppendLine(string.Format("   SessionLogin:   {0}; ", SessionLogin));
            s.AppendLine(string.Format("   DataTimerError: {0}; ", DataTimerError));

            s.AppendLine(string.Format("   LastRecvNaValue:    {0}; ", LastRecvNaValue));
            s.AppendLine(string.Format("   LastRetNaValue:    {0}; ", LastRetNaValue));
            s.AppendLine(string.Format("   LastRequestError:    {0}; ", LastReqDataErr));
            s.AppendLine(string.Format("   LastReceiveError:    {0}; ", LastRecvDataErr));
            return s.ToString();
        }
    }
}
