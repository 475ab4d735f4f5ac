using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Threading;

namespace cyredex
{
	//-------------------------------------------------------------------------------------
	public sealed class Log
	{
		#region constants
		private static string LOG_DIR = "Log";
		private static string LOG_LIMITS = "LogFileSizeLimitsDLL.xml";
		private static int MAX_FILES = 100;
		private static int MAX_LINES = 6000;
		private static string EXT = ".log";
		private static string PREFIX = "Cip";
		private static string SUFIX = "DLL";
		private static string currentDirectory = null;
		private static char TAB = '\t';
		#endregion

		#region fields
		internal bool isActive
		{
			get { return m_isActive; }
			set { m_isActive = value; }
		}
        private bool m_isActive;

		private EasyIntegrator ei;
		private int currentFile;
		internal string lastException;
		/// <summary>
		/// Folder Where the log file resides
		/// </summary>
		private string path;
		private int maxLines;
		private FileStream fs;
		/// <summary>
		/// Full Path to Log File
		/// </summary>
		private string fileName;
		/// <summary>
		/// My Current Line Counter
		/// </summary>
		private int lines;
		/// <summary>
		/// My Terminal Session ID
		/// </summary>
		private int mySessionID;
		/// <summary>
		/// Maximum Number of Log Files
		/// </summary>
		private int maxFiles;
		/// <summary>
		/// Name of the file where we store the current number of files in path
		/// </summary>
		private string logLimitsFileName;

        /// <summary>
		/// A list of the variables we wish NOT to mask in replies
		/// </summary>
		private List<string> dontMaskReply;

		/// <summary>
		/// A list of the variables we wish NOT to mask in requests
		/// </summary>
		private List<string> dontMaskRequest;
		#endregion

		/// <summary>
		/// lockThis serializes every write through log(string, int), so the append, the line
		/// counter and a rollover never interleave between threads.
		/// </summary>
		private object lockThis;

		#region private methods
		/// <summary>
		/// If the log folder or the session ID cannot be obtained, logging is switched off here.
		/// readXmlFile can switch it back on later if it reads StopLogging as false.
		/// </summary>
		internal Log()
		{
			m_isActive = true;
			ei = null;
			currentFile = 1;
			lastException = "";
			// This relative "Log" folder stays in use only if GetLogPath throws.
			path = LOG_DIR + Path.DirectorySeparatorChar;
			maxLines = MAX_LINES;
			lines = 0;
			mySessionID = 0;
			maxFiles = MAX_FILES;
			logLimitsFileName = LOG_LIMITS;
			dontMaskReply = new List<string>() { "Command", "LicenseName", "StoreName", "MerchantNumber", "StoreAddress", "StoreAddress2", "City", "StorePhone", "Footer1", "Footer2", "Footer3", "CustomerFields", "ScheduledPayments", "EIVersion",
                "AccountCardType", "AccountEntryMethod", "AmountBalance", "AmountProcessed", "AVSResponseCode", "AVSResponseText", "BatchNumber", "CVVResponseCode", "CVVResponseText", "MaskedAccount", "ResultMessage", "ResultStatus", "Signature", "TransactionType", "CustomerRef", "PaymentID", "ScheduledPayments",
                "AmountTotal","ApprovalNumber","LocationId","AllowModifyTip","BillingNameRequired","AddressRequired","ZipcodeRequired","CvvRequired","ResultsScreenTimeout", "FSATransFields","HealthCareAmount","RxAmount","ClinicalAmount","DentalAmount","VisionAmount","CopayAmount","AccountExpiryDate","AmountTipped","ApprovalNumberResult",
                "BatchNumber", "UniqueTransID"
            };

			dontMaskRequest = new List<string>() { "LocationName","LocationPhone","MachineNameIP", "Port", "TimeToWait", "ScreenNumber", "DisplayResultScreen", "Recurring", "DisplayNoResult",
            "DisplayResultScreenOnError", "PopupOnDebit", "UseLevel2", "UseTips", "UseFees", "ProcessAfterSwipe", "Processor", "LogActive", "LogDate", "UserName", "GiftPrimaryURL",
            "GiftSecondaryURL", "InTestMode", "ScreenColor", "ButtonsColor", "UseGift", "IsMultiLocation", "MultiLocUserName", "GiftTestPrimaryURL", "GiftTestSecondaryURL", "UseACHFormat", "ACHFormats",
            "DefaultACHFormat", "PromptLast4Digits", "CipActive", "Version", "Security", "Hash", "EncryptedSwipe", "EMVPort", "UseUserPath", "UserPath", "ShowVirtualKeyboard",
            "EiTimeout","EiPort","AllowPartialApproval","IsMoto","CardAlert","AvsUnchecked", "UseCreditDebit", "Active", "DebitPromptSeconds","PinEntrySeconds","msBeforeClosePort","msAfterClosePort", "Port", "PinPadBeep", "edtMessage",
            "edtPacket", "boxTestBefore", "boxAskDebit", "PinPadActive", "ConnectivityTest", "Active", "Port", "CashBack", "ShowSignature", "Signature", "DebitEnabled", "Timeout", "SignatureTimeout",
            "RequestSignature", "ShowSignature", "SwipedCard", "SwipedGift", "Signature", "SelectedDevice", "T1Start", "T1End", "T2Start", "T2End", "PreventOneTimeTransaction", "PreventAddAccount",
            "PreventDeleteAccount", "PreventChangeExpDate", "PreventSetDefault", "PreventChangeName", "PreventTestAVS", "PreventUseChecks", "PreventSchedulePayments", "ACHFormat", "ACHType", "AmountFee",
            "AmountTip", "AmountTotal", "ApprovalNumber", "CashBack", "Cashier", "CheckNumber", "Level2CustomerCode", "Level2OrderNumber", "Level2Tax", "TransactionReference", "Text", "FileName",
            "SignatureReduction", "FromDate", "ToDate", "CustomerRef", "PaymentID", "Command", "ProxyVersion", "LocationId", "AllowModifyTip", "BillingNameRequired", "AddressRequired", "ZipcodeRequired", "CvvRequired",
            "CVVRequired", "ResultsScreenTimeout", "FSATransFields","HealthCareAmount","RxAmount","RXAmount","ClinicalAmount","DentalAmount","VisionAmount","CopayAmount","AccountExpiryDate","AmountTipped","ApprovalNumberResult",
            "BatchNumber", "UniqueTransID"
            };
			lockThis = new object();
			//
			// Let's try as soon as possible find out if we have problems with our directory permissions.
			// we won't go any further if we have problems here.
			//
			try
			{
				// Files are named by session ID so that processes in different terminal sessions
				// write to separate logs.
				path = GetLogPath();
				mySessionID = Process.GetCurrentProcess().SessionId;
			}
			catch (Exception)
			{
				lines = 0;
				isActive = false;
			}
		}

        private static string GetLogPath()
        {
            // The separator is a literal backslash, so this is a Windows path. The trailing
            // separator matters because callers append file names directly to it.
            var LogPath = string.Format(@"{0}\PaymentProcessingPartners\Log\cyredex\", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

            if (!Directory.Exists(LogPath))
            {
                Directory.CreateDirectory(LogPath);
            }

            return LogPath;
        }

		/// <summary>
		/// Go back in time to mask the past. This method obfuscates the length of digits in the passed StringBuilder.
		/// </summary>
		/// <param name="sb">a reference to the current StringBuilder</param>
		/// <param name="idx">Current index</param>
		/// <param name="l">Pass back in time this number of characters</param>
		/// <param name="asterisk">If true it uses * else uses 9 or Z masks</param>
		private static void maskSB(ref StringBuilder sb, int idx, int l, bool asterisk )
		{
			// i runs from idx - 1 down to idx - l, stopping at 0, so it touches at most l
			// characters. For example, idx 10 and l 3 touch 9, 8 and 7. Only letters and digits
			// are replaced, so the length and punctuation stay the same and indices computed from
			// the original line remain valid.
			for ( int i = idx - 1 ; i + l + 1 > idx && ! (i < 0) ; i-- )
			{
				if ( asterisk )
				{
					if ( Char.IsLetterOrDigit( sb[ i ] ) )
						sb[ i ] = '*';
				}
				else
				{
					if ( Char.IsDigit( sb[ i ] ) )
						sb[ i ] = '9';
					else if ( Char.IsLetter( sb[ i ] ) )
						sb[ i ] = 'Z';
				}
			}
		}

		/// <summary>
		/// This method obfuscates any group of digits with length greater than 6
		/// </summary>
		/// <param name="line">text in which to obfuscate the digits</param>
		/// <returns>return the text with replaced digits</returns>
		internal static string maskDigits( string line )
		{
			// A run is a stretch of digits and spaces, where spaces before the digits also count.
			// A run with more than 6 digits is masked except for its last four characters, spaces
			// included. For "1234567890123456" followed by a quote, positions 0 to 11 become '*'
			// and "3456" is kept. Runs of 6 digits or fewer are left alone.
			try
			{
				StringBuilder sb = new StringBuilder( line );
				int lDigits = 0, lSpaces = 0, i = 0;

				foreach ( char c in line )
				{
					if ( Char.IsDigit( c ) )
						lDigits++;
					else if ( c == ' ' )
						lSpaces++;
					else
					{
						// The run ends at i - 1. Starting the mask at i - 4 keeps the final four
						// characters, and masking lDigits + lSpaces - 4 characters reaches back to
						// the run's first character.
						if ( lDigits > 6 ) maskSB( ref sb, i - 4, lDigits + lSpaces - 4, true );
						lDigits = 0;
						lSpaces = 0;
					}
					i++;
				}
				// This handles a run that reaches the end of the line, where no closing character
				// triggers the check above.
				if ( lDigits > 6 ) maskSB( ref sb, i - 4, lDigits + lSpaces - 4, true );

				return sb.ToString();
			}
			catch
			{
				return line;
			}
		}


		/// <summary>
		/// This method obfuscates attribute values in XML messages
		/// </summary>
		/// <param name="line">line containing the message</param>
		/// <returns>a masked message</returns>
		internal static string maskTransmission( string line, List<string> ignoredList )
		{
			// Only values in double quotes are recognized. Each value keeps its length and
			// punctuation, with digits turned into '9' and letters into 'Z'. For example,
			// Pin="12ab" becomes Pin="99ZZ". A name in ignoredList keeps its value, and the match
			// is exact and case-sensitive.
			StringBuilder sb = new StringBuilder( line );
			try
			{
				int i = 0, j = 0;
				LookingFor state = LookingFor.Equal;
				string propertyName = "", value = "";


				foreach ( char c in line )
				{
					switch ( state )
					{
						case LookingFor.Equal:
							if ( c == '=' )
							{
								state = LookingFor.FirstQuote;
							}
							else if ( c == ' ' )
							{
								// A space restarts the name, so the element name and earlier text
								// never become part of the attribute name.
								j = i;
								propertyName = "";
							}
							else
								propertyName += c.ToString();
							break;
						case LookingFor.FirstQuote:
							if ( c == '"' )
							{
								state = LookingFor.SecondQuote;
							}
							break;
						case LookingFor.SecondQuote:
							if ( c == '"' )
							{
								// i points at the closing quote here, so the characters masked are
								// exactly the value just collected.
								if ( ! ignoredList.Contains( propertyName ) )
									maskSB( ref sb, i, value.Length, false );
								propertyName = value = "";
								state = LookingFor.Equal;
							}
							else
								value += c.ToString();
							break;
					}
					i++;
				}
			}
			catch
			{
			}

			return sb.ToString();
		}

		/// <summary>
		/// This method creates the Xml file where it will keep track of and create log entries
		/// </summary>
		/// <returns>true on success</returns>
		private bool createXmlFile()
		{
			try
			{
				//
				// create a new xml file
				//
				XmlWriter xmlw = XmlWriter.Create( logLimitsFileName );
				
				// This overwrites the limits file with the current field values. isActive is saved
				// as StopLogging in inverted form.
				xmlw.WriteStartDocument();
				xmlw.WriteStartElement( "Document" );
				xmlw.WriteStartAttribute( "MaxFiles" );
				xmlw.WriteValue( maxFiles );
				xmlw.WriteStartAttribute( "MaxLines" );
				xmlw.WriteValue( maxLines );
				xmlw.WriteStartAttribute( "CurrentFile" );
				xmlw.WriteValue( currentFile );
				xmlw.WriteStartAttribute( "StopLogging" );
				xmlw.WriteValue( !isActive );
				xmlw.Flush();
				xmlw.Close();

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// This method reads the Xml file where it gets the logging parameters
		/// </summary>
		private void readXmlFile()
		{
			XmlReader xmlReader = null;
			try
			{
				xmlReader = XmlReader.Create( logLimitsFileName );
				xmlReader.ReadToFollowing( "Document" );
				string ret = xmlReader.GetAttribute( "MaxFiles" );
				maxFiles = CIPUtils.parseInt( ret, MAX_FILES );
				ret = xmlReader.GetAttribute( "MaxLines" );
				maxLines = CIPUtils.parseInt( ret, MAX_LINES );
				ret = xmlReader.GetAttribute( "CurrentFile" );
				currentFile = CIPUtils.parseInt( ret, 1 );
				// Boolean.Parse throws when StopLogging is missing or not "True" or "False". The
				// catch below then rewrites the file from the current values.
				ret = xmlReader.GetAttribute( "StopLogging" );
				isActive = true;
				if ( Boolean.Parse( ret ) )
					isActive = false;
				xmlReader.Close();
			}
			catch
			{
				try
				{
					xmlReader.Close();
				}
				catch
				{
				}
				// The reader may be null if Create itself failed, which is why Close is wrapped.
				// If the file cannot be recreated either, the throw makes setDirectory return
				// false.
				if ( !createXmlFile() )
					throw new Exception();
			}
		}

		/// <summary>
		/// This method gets the current log file name
		/// </summary>
		/// <returns>a valid file name</returns>
		private string getFileName()
		{
			// For example, session 2 and file 7 give path + "Cip2-7DLL". Callers add EXT, giving
			// "Cip2-7DLL.log".
			return path + PREFIX + mySessionID + "-" + currentFile + SUFIX;
		}
		#endregion

		#region public methods
        //*************************************************************************************
        public void setEI(EasyIntegrator ei)
        {
            this.ei = ei;
            setDirectory();
        }

		/// <summary>
		/// This method tries to setup the logging directory
		/// </summary>
		/// <returns>true on success while logging is active</returns>
		private bool setDirectory()
		{
			try
			{
				// This runs before every log line. Until setEI supplies an integrator, nothing is
				// written. Each call rereads the limits file, so a CurrentFile or StopLogging
				// change on disk takes effect on the next line.
				if (ei == null)
                    return false;
				lastException = "";
				//
				// safeguard
				//
				path = CIPUtils.sanitizePath( path );
				//
				// create files directory
				//
				Directory.CreateDirectory( path );
				//
				// verify our config file
				//
				logLimitsFileName = path + LOG_LIMITS;
				//
				// create a xml config file if we don't have one
				//
				if ( ! File.Exists( logLimitsFileName ) )
					createXmlFile();
				//
				// read the xml file for our parameters
				//
				else
					readXmlFile();
				//
				// update our current file name
				//
				fileName = getFileName();
				//
				// create our log file if we don't have one
				//
				if ( !File.Exists( fileName + EXT ) )
				{
					File.Create( fileName + EXT ).Close();
					lines = 0;
				}
				else
				{
					fs = File.OpenRead( fileName + EXT );
					// The line count is estimated at 100 bytes per line. A 250,000-byte file
					// counts as 2,500 lines.
					lines = ( int ) ( fs.Length / 100 );
					fs.Close();
				}
				// A StopLogging value of true in the limits file makes this false, which silences
				// log().
				return isActive;
			}
			catch ( Exception )
			{
				lines = 0;
				return false;
			}
		}

		/// <summary>
		/// This method updates state to facilitarte creation of a new log file
		/// </summary>
		/// <param name="lastLine">last line in previous log file</param>
		private void handleNewLog( string lastLine )
		{
			try
			{
				// Files are reused in a cycle. With maxFiles at 100, file 100 is followed by file
				// 1.
				currentFile = ( ( currentFile >= maxFiles ) ? 1 : currentFile + 1 );
				// CurrentFile is saved before switching so that the next setDirectory, which
				// rereads the file, picks up the new number.
				createXmlFile();
				fileName = getFileName();
				// WriteAllText overwrites any older file with that number. The new file starts
				// with the line that caused the rollover.
				File.WriteAllText( fileName + EXT, lastLine );
			}
			catch ( Exception )
			{
			}
			// The counter is reset even if the write failed.
			lines = 0;
		}

		private void logTemp( string st )
		{
		}

		/// <summary>
		/// Allows methods to log parameters
		/// </summary>
		/// <param name="ex">the exception object containing the information</param>
		internal void log( Exception ex )
		{
			// Line breaks are replaced so the message stays on one tab-separated log line.
			String msg = ex.Message.Replace(Environment.NewLine, " - ");
			log( "Exception: " + msg, 3 );
		}

		/// <summary>
		/// Allows methods to log parameters
		/// </summary>
		/// <param name=st">text to log</param>
		public void log( string st )
		{
			log( st, 2 );
		}

		public void logRequest( string xmlParams )
		{
			// Attribute values are masked first, and then long digit runs anywhere in the line.
			// Depth -1 leaves the trace columns empty.
			string toLog = "Request: " + maskTransmission( xmlParams, dontMaskRequest );
			toLog = maskDigits( toLog );
			log( toLog, -1 );
		}

		public void logReply( string xmlParams )
		{
			string toLog = "Reply: " + maskTransmission( xmlParams, dontMaskReply );
			toLog = maskDigits( toLog );
			log( toLog, -1 );
		}

		/// <summary>
		/// Allows methods to log parameters with a specified depth
		/// </summary>
		/// <param name=st">text to log</param>
		public void log( string st, int depth )
		{
			lock ( lockThis )
			{
				try
				{
					//
					// safeguard.
					//
					if ( !setDirectory() )
						return;
					//
					// keep a local copy of the last exception
					//
					lastException = st;
					//
					// Check our status
					//
					if ( !isActive ) return;
					//
					// clean-up text
					//
					if ( CIPUtils.isASuspectedAccount( st ) )
						CIPUtils.smartMask( ref st );
					//
					// gather information
					//
					StackTrace stackTrace = new StackTrace();							// get this method
					// Frame 0 is this method, so depth counts frames up from here. At most
					// STACK_SIZE frames are listed, starting at depth.
					StackFrame[] stackFrames = stackTrace.GetFrames();					// get all stack frames

					// build stack string

					String stackLog = "";
					int STACK_SIZE = 5;

					if ( depth >= 0 && stackFrames.Length > depth )
					{
						MethodBase method = stackFrames[ depth ].GetMethod();
						stackLog = TAB + "Trace (" + Thread.CurrentThread.ManagedThreadId + "): ";
						int i = 0;
						for ( int j = depth; j < stackFrames.Length && i < STACK_SIZE; j++, i++ )
						{
							method = stackFrames[ j ].GetMethod();
							stackLog += method.DeclaringType.FullName + TAB + method.ToString() + TAB;
						}
					}
					else
					{
						// Ten tabs stand in for the five type and method column pairs.
						stackLog = "";
						for ( int j = 0; j < STACK_SIZE; j++ )
							stackLog += TAB.ToString() + TAB;
					}
					//
					// save the new log line.
					//
					string lastLine = DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff" ) + TAB + mySessionID + TAB + "1" + TAB + st + stackLog + Environment.NewLine;
					File.AppendAllText( fileName + EXT, lastLine );
					// The rollover happens on the line after maxLines. With 6000, the 6001st line
					// starts the next file.
					lines++;
					//
					// check to see if we need to roll over to another file.
					//
					if ( lines > maxLines )
						handleNewLog( lastLine );
				}
				catch ( Exception )
				{
				}
			}
		}
		#endregion
	}

	/// <summary>
	/// States of Log.maskTransmission while it walks an attribute: its name, its opening quote,
	/// its value.
	/// </summary>
	enum LookingFor { Equal, FirstQuote, SecondQuote }
}
