/*
 * Formats log4net events as rows of an XML rowset. The constructor sets a header that declares
 * eleven row attributes in a schema, a footer that closes the data block, and the regex of
 * unwanted characters. FormatXml writes one z:row element per event. Each row gets a process-wide
 * sequence number and a timestamp taken together under a lock, the source file and class from the
 * event's location, and a message with a level tag in front. The message is escaped by
 * ReplaceNonPrintableChars and then written raw, so that method does the only escaping it gets.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using log4net.Core;
using log4net.Layout;

namespace YATS
{
    public class YatsXmlLayout : XmlLayoutBase
    {
        /// <summary>
        /// Shared by all instances, so numbering continues across every layout in the process; it
        /// starts at 1 and only advances under m_CounterLock.
        /// </summary>
        static ulong m_Counter = 1;
        static object m_CounterLock = new object();

        const string PREFIX = "log4net";
        const string ELM_ROW = "z:row";
        const string ATTR_PID = "PID";
        const string ATTR_TID = "TID";
        const string ATTR_COUNTER = "Counter";
        const string ATTR_FILE = "File";
        const string ATTR_MODULE = "Module";
        const string ATTR_PROCESS = "Process";
        const string ATTR_CLASS = "Class";
        const string ATTR_DATE = "Date";
        const string ATTR_TIME = "Time";
        const string ATTR_MESSAGE = "Message";
        const string ATTR_TIME_IN_SEC = "Time_in_sec";

        /// <summary>
        /// Regex character class built by the constructor; every character it matches is turned
        /// into '?'.
        /// </summary>
        private string nonPrintables;

        /// <summary>
        /// Static buffer that each constructor refills with the same 159 characters plus a
        /// terminator; the 200 slots hold the 160 written.
        /// </summary>
        static char[] nonPrintableChars = new char[200];

        // Special characters + Non-Ascii (Umlaute etc.)
        private string ReplaceNonPrintableChars(string inputString)
        {
            Match match;
            // StringBuilder.Replace changes every occurrence at once, so a later match of a
            // character already handled finds nothing left to change.
            Match foundChars = Regex.Match(inputString, "[°üöäÜÖÄßµ€<>'&\"]");
            if (foundChars != Match.Empty)
            {
                var buf = new StringBuilder(inputString);
                    // Ampersands are escaped before the loop so that the '&' of entities added
                    // inside the loop is not escaped again; that is why the '&' case does nothing.
                    buf.Replace("&", "&amp;");
                while (foundChars != Match.Empty)
                {
                    switch (foundChars.Value)
                    {
                        case "&":
                            break;
                        // Non-ASCII letters become numeric character references, e.g. 'ß' becomes
                        // '&#xdf;'; this must run before the nonPrintables pass, whose 127–255
                        // range would otherwise turn them into '?'.
                        case "ß":
                            buf.Replace(foundChars.Value, "&#xdf;");
                            break;
                        case "ü":
                            buf.Replace(foundChars.Value, "&#xfc;");
                            break;
                        case "Ü":
                            buf.Replace(foundChars.Value, "&#xdc;");
                            break;
                        case "ä":
                            buf.Replace(foundChars.Value, "&#xe4;");
                            break;
                        case "Ä":
                            buf.Replace(foundChars.Value, "&#xc4;");
                            break;
                        case "ö":
                            buf.Replace(foundChars.Value, "&#xf6;");
                            break;
                        case "Ö":
                            buf.Replace(foundChars.Value, "&#xd6;");
                            break;
                        case "µ":
                            buf.Replace(foundChars.Value, "&#xb5;");
                            break;
                        case "€":
                            buf.Replace(foundChars.Value, "&#x20ac;");
                            break;
                        case "°":
                            buf.Replace(foundChars.Value, "&#xb0;");
                            break;
                        // Markup characters get named entities because the result is written raw
                        // into an attribute value.
                        case "<":
                            buf.Replace(foundChars.Value, "&lt;");
                            break;
                        case ">":
                            buf.Replace(foundChars.Value, "&gt;");
                            break;
                        case "'":
                            buf.Replace(foundChars.Value, "&apos;");
                            break;
                        case "\"":
                            buf.Replace(foundChars.Value, "&quot;");
                            break;
                        default:
                            buf.Replace(foundChars.Value, "?");
                            break;
                    }
                    foundChars = foundChars.NextMatch();
                }
                // Leftover control characters and characters from 127 to 255 become '?', e.g. 'a',
                // newline, 'b' yields 'a?b'.
                match = Regex.Match(buf.ToString(), nonPrintables);
                if (match != Match.Empty)
                    return Regex.Replace(buf.ToString(), nonPrintables, "?");
                else
                    return buf.ToString();
            }
            // With none of the special characters present, only the control-character pass is
            // applied.
            match = Regex.Match(inputString, nonPrintables);
            if (match != Match.Empty)
                return Regex.Replace(inputString, nonPrintables, "?");
            else
                return inputString;
        }

        private string m_prefix = PREFIX;

        /// <summary>
        /// The schema lists PID, TID, Counter, File, Module, Process, Class, Date, Time, Message
        /// and Time_in_sec as row attributes, then opens rs:data, under which each z:row goes.
        /// </summary>
        const string XML_FILE_HEADER = @"<xml xmlns:s='uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882'
			xmlns:dt='uuid:C2F41010-65B3-11d1-A29F-00AA00C14882'
		xmlns:rs='urn:schemas-microsoft-com:rowset'
		xmlns:z='#RowsetSchema'>
		<s:Schema id='RowsetSchema'>
	    <s:ElementType name='row' content='eltOnly'>
		<s:AttributeType name='PID' rs:number='1'>
		<s:datatype dt:type='ui4' dt:maxLength='4' rs:precision='0' rs:fixedlength='true' rs:maybenull='false'/>
		</s:AttributeType>
		<s:AttributeType name='TID' rs:number='2'>
		<s:datatype dt:type='ui4' dt:maxLength='4' rs:precision='0' rs:fixedlength='true' rs:maybenull='false'/>
		</s:AttributeType>
		<s:AttributeType name='Counter' rs:number='3'>
		<s:datatype dt:type='ui4' dt:maxLength='4' rs:precision='0' rs:fixedlength='true' rs:maybenull='false'/>
		</s:AttributeType>
		<s:AttributeType name='File' rs:number='4'>
		<s:datatype dt:type='string' dt:maxLength='102' rs:maybenull='false'/>
		</s:AttributeType>
		<s:AttributeType name='Module' rs:number='5'>
		<s:datatype dt:type='string' dt:maxLength='102' rs:maybenull='false'/>
		</s:AttributeType>
		<s:AttributeType name='Process' rs:number='6'>
		<s:datatype dt:type='string' dt:maxLength='102' rs:maybenull='false'/>
		</s:AttributeType>
		<s:AttributeType name='Class' rs:number='7'>
		<s:datatype dt:type='string' dt:maxLength='202' rs:maybenull='false'/>
		</s:AttributeType>
		<s:AttributeType name='Date' rs:number='8'>
		<s:datatype dt:type='string' dt:maxLength='102' rs:maybenull='false'/>
		</s:AttributeType>
		<s:AttributeType name='Time' rs:number='9'>
		<s:datatype dt:type='string' dt:maxLength='102' rs:maybenull='false'/>
		</s:AttributeType>
		<s:AttributeType name='Message' rs:number='10'>
		<s:datatype dt:type='string' dt:maxLength='4102' rs:maybenull='false'/>
		</s:AttributeType>
		<s:AttributeType name='Time_in_sec' rs:number='11'>
		<s:datatype dt:type='float' dt:maxLength='8' rs:precision='0' rs:fixedlength='true' rs:maybenull='false'/>
		</s:AttributeType>
		<s:extends type='rs:rowbase'/>
		</s:ElementType>
		</s:Schema>
		<rs:data>
		";

        /// <summary>
        /// Closes rs:data and the root element opened by the header.
        /// </summary>
        const string XML_FILE_FOOTER = @"</rs:data></xml>";

        public YatsXmlLayout()
            : this(false)
        {
        }

        public YatsXmlLayout(bool locationInfo)
            : base(locationInfo)
        {
            YatsLog4NetSwitchManager.ActivateSwitchManager();
            Header = XML_FILE_HEADER;
            Footer = XML_FILE_FOOTER;

            int i = 0;
            // Collects characters 1–31 except tab, 30 in all, so tabs survive while newlines and
            // carriage returns become '?'.
            for (char j = (char)1; j < 32; j++)
                if (j != 9) // Ignore Tab
                    nonPrintableChars[i++] = j;
            // Adds characters 127–255, 129 more, bringing i to 159.
            for (char j = (char)127; j < 256; j++)
                nonPrintableChars[i++] = j;
            // The terminator lands at index 159 and i becomes 160; the class takes only the first
            // i-1 = 159 characters, so the terminator is left out, and none of them is a regex
            // class metacharacter, so none needs escaping.
            nonPrintableChars[i++] = '\0';
            nonPrintables = "[" + new string(nonPrintableChars, 0, i - 1) + "]";
        }

        ~YatsXmlLayout()
        {
        }

        public string Prefix
        {
            get
            {
                return m_prefix;
            }
            set
            {
                m_prefix = value;
            }
        }

        /// <summary>
        /// Writes one z:row element for the event; the Header and Footer set in the constructor
        /// frame these rows.
        /// </summary>
        protected override void FormatXml(System.Xml.XmlWriter writer, log4net.Core.LoggingEvent loggingEvent)
        {
            // [PID] [TID] [TickCount] [File] [Module] [Process] [Class.Function] [Date as DateTime] [Time] [LogSeverity+Text]

            ulong counter;
            System.DateTime dateTime;
            long time;
            long performanceCounter;
            // Counter and time are read in one locked step, so no other event can take a number
            // between them.
            lock (m_CounterLock)
            {
                counter = m_Counter++;
                time = YatsFileTimer.GetTime(out performanceCounter);
                // The time is a Windows file time in 100-nanosecond units; FromFileTime turns it
                // into local time for the Date and Time fields.
                dateTime = System.DateTime.FromFileTime(time);
            }
            int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string module = loggingEvent.LocationInformation.AssemblyName;
            string source_loc = "?";
            string function;
            int pos;
            // Without debug symbols the event has no file name, and the file stays "?".
            if (loggingEvent.LocationInformation.FileName != null)
            {
                pos = loggingEvent.LocationInformation.FileName.LastIndexOf("\\");
                if (pos >= 0)
                    source_loc = loggingEvent.LocationInformation.FileName.Substring(pos + 1) + ":" + loggingEvent.LocationInformation.LineNumber;
                else
                    source_loc = loggingEvent.LocationInformation.FileName + ":" + loggingEvent.LocationInformation.LineNumber;
            }
            // Keeps the last segment of the class name, e.g. class 'YATS.Net.Client' with method
            // 'Send' gives 'Client.Send'.
            pos = loggingEvent.LocationInformation.ClassName.LastIndexOf(".");
            if (pos >= 0)
                function = loggingEvent.LocationInformation.ClassName.Substring(pos + 1) + "." + loggingEvent.LocationInformation.MethodName;
            else
                function = loggingEvent.LocationInformation.ClassName + "." + loggingEvent.LocationInformation.MethodName;
            string prefixLogLevel;
            // The five standard levels get three-letter tags; any other level uses its display
            // name, e.g. 'TRACE: '.
            if (loggingEvent.Level.Equals(Level.Debug))
                prefixLogLevel = "DBG: ";
            else if (loggingEvent.Level.Equals(Level.Info))
                prefixLogLevel = "INF: ";
            else if (loggingEvent.Level.Equals(Level.Error))
                prefixLogLevel = "ERR: ";
            else if (loggingEvent.Level.Equals(Level.Warn))
                prefixLogLevel = "WRN: ";
            else if (loggingEvent.Level.Equals(Level.Fatal))
                prefixLogLevel = "FTL: ";
            else
                prefixLogLevel = loggingEvent.Level.DisplayName + ": ";
            // The z prefix matches the '#RowsetSchema' namespace declared in the header.
            writer.WriteStartElement(ELM_ROW);
            writer.WriteAttributeString(ATTR_PID, ApplicationProperties.ProcessId.ToString());
            writer.WriteAttributeString(ATTR_TID, threadId.ToString());
            writer.WriteAttributeString(ATTR_COUNTER, counter.ToString());
            writer.WriteAttributeString(ATTR_FILE, source_loc);
            writer.WriteAttributeString(ATTR_MODULE, module);
            writer.WriteAttributeString(ATTR_PROCESS, ApplicationProperties.ApplicationName);
            writer.WriteAttributeString(ATTR_CLASS, function);
            // Year padded to four digits, month and day to two, joined by dots.
            writer.WriteAttributeString(ATTR_DATE, dateTime.Year.ToString("0000") + "." + dateTime.Month.ToString("00") + "." + dateTime.Day.ToString("00"));
            // Seconds are followed by the seven-digit remainder of time modulo 10,000,000, the
            // fraction of a second in 100-ns units, e.g. 9:05:03 with remainder 1234567 gives
            // '09:05:03.1234567'.
            writer.WriteAttributeString(ATTR_TIME, dateTime.Hour.ToString("00") + ":" + dateTime.Minute.ToString("00") + ":" + dateTime.Second.ToString("00") + "." + (time % 10000000).ToString("0000000"));
            // The second value from GetTime is written unchanged.
            writer.WriteAttributeString(ATTR_TIME_IN_SEC, performanceCounter.ToString());
            writer.WriteStartAttribute(null, ATTR_MESSAGE, null);
            // The prefix goes through WriteString and is escaped by the writer; the message goes
            // through WriteRaw and carries only the escaping done by ReplaceNonPrintableChars.
            writer.WriteString(prefixLogLevel);
            writer.WriteRaw(ReplaceNonPrintableChars(loggingEvent.RenderedMessage));
            
            writer.WriteEndAttribute();
            writer.WriteEndElement();
        }
    }
}
