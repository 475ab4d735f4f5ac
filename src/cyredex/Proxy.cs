using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Xml;
using System.Text.RegularExpressions;
using System.Configuration;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

namespace cyredex
{
	//-------------------------------------------------------------------------------------
	internal class Proxy
	{
        /// <summary>
        /// Process names and file names of the local server and its updater. They are appended
        /// directly to ConfigFields.UserPath.
        /// </summary>
        internal const string EISERVER = "MivoNoEIServer";
        internal const string EISERVEREXE = "MivoNoEIServer.exe";
        internal const string EISERVERHEX = "MivoNoEIServer.hex";

        internal const string SEZipExe = "EIServerUpdater.exe";
        internal const string SEZipArgs = "/q:a /t:";
        internal const string SEZip_SourceDir = @"https://installers.example/eiserverinstaller";

        internal const string CIPUPDATER = "MivoNoUpdater2";
        internal const string CIPUPDATEREXE = "MivoNoUpdater2.exe";

		/// <summary>
		/// isBusy is static, so it applies to every Proxy. A sendCommand started while another is
		/// running returns "" at once.
		/// </summary>
		private static bool isBusy = false;
		// This has been added so EIServer can alert the users while it is busy looking for devices.
		private static bool attempingConnection = false;

		private XmlElement docParams;
		private EasyIntegrator ei;

		internal int newPort;
		private const int IP_PORT = 8000;
		internal bool IN_TEST_MODE = false;
		internal XmlDocument docResults = null;
		internal XmlDocument docSetup
		{
			get
			{
				// A read never returns null, because a missing document is created as an empty
				// "<Document/>". Assigning null only causes a new empty document on the next read.
				if ( m_docSetup == null )
				{
					m_docSetup = new XmlDocument();
					m_docSetup.LoadXml( "<Document/>" );
				}
				return m_docSetup;
			}
			set
			{
				m_docSetup = value;
			}
		}
		internal XmlDocument docRequest = null;
		internal SocketClient socketClient = null;
		internal string setupString = null;
		private XmlElement setupElem = null;
		internal Process serverProcess = null;
		internal static int CONNECTION_TIMEOUT = 3000;// 3 seconds.
		private char ACK = '\u0006';
		private UpdateOldEIServer updateOldEIServer = null;
		private string eiVersion = "";

		private XmlDocument m_docSetup = null;

		private int _debugPort = 8001; 
		internal Proxy( EasyIntegrator easyIntegrator )
		{
			setEasyIntegrator( easyIntegrator );
			//
			// Debug mode is enabled only through the application settings.
			//
			string strConfigDebug = ConfigurationManager.AppSettings[ "DllDebug_Enabled" ];

			// TryParse stores the parsed flag directly into IN_TEST_MODE. The debug port stays at
			// 8001 unless DllDebug_Port parses as an int.
			if ( bool.TryParse( strConfigDebug, out IN_TEST_MODE ) )
			{
				string strDebugPort = ConfigurationManager.AppSettings[ "DllDebug_Port" ];
				int debugPort;
				if ( int.TryParse( strDebugPort, out debugPort ) )
					_debugPort = debugPort;
			}
			else
			{
				IN_TEST_MODE = false;
			}
		}

		internal void setEasyIntegrator( EasyIntegrator easyIntegrator )
		{
			ei = easyIntegrator;
			// Switching integrators discards any previous results and request documents.
			docResults = new XmlDocument();
			docRequest = new XmlDocument();
		}

		internal void clear()
		{
		}

		private bool docSetupReady()
		{
			try
			{
				// Nothing new, once we invlude the setup it will stay in memory
				XmlElement docElement = docSetup.DocumentElement;

				// When the root is not "Document", the set*Field methods below do nothing.
				if ( ( docElement == null ) || ( !docElement.Name.Equals( "Document" ) ) )
					return false;
				docParams = CIPUtils.getElement( docElement, "Params", true );

				return true;
			}
			catch ( Exception )
			{
				return false;
			}
		}

		internal void setIntField( string field, int value )
		{
			try
			{
				if ( docSetupReady() )
					CIPUtils.setAttribute( docParams, field, value.ToString() );
			}
			catch ( Exception ) { }
		}

		internal void setBoolField( string field, bool value )
		{
			try
			{
				if ( docSetupReady() )
					CIPUtils.setAttribute( docParams, field, CIPUtils.booleanString( value ) );
			}
			catch ( Exception ) { }
		}

		internal void setField( string field, string value )
		{
			try
			{
				if ( docSetupReady() )
					CIPUtils.setAttribute( docParams, field, value );
			}
			catch ( Exception ) { }
		}

		internal bool updateDllPaths( string dir, string fileName )
		{
			// The path already exists
			try
			{
				if ( !Directory.Exists( dir ) )
				{
					Directory.CreateDirectory( dir );
				}
			}
			catch
			{
				// Doesn't have permission to create the directory, it's okey but it's going to result in another message eventually when the user tries to download the
				// service exe.
			}

			// We want both the current path and the install location.
			string filePath = dir + fileName;
			string installLocation = Path.GetDirectoryName( this.GetType().Assembly.Location );
			HashSet<string> paths = new HashSet<string>();

			// If we have some issues reading the paths, let's overwrite whatever is in the file with our
			// current install location. The QuickBooks service ignores invalid locations.
			try
			{
				// First are the old ones.
				paths.Add( "EIPort: " + ei.communicationFields.EiPort );
				// The rewritten file holds "EIPort: <port>" first, then the earlier non-blank
				// lines except those starting with "eiport" in any case, then the install folder.
				// The HashSet drops duplicates. dir must end with a separator.
				string[] oldPaths = File.ReadAllLines( filePath );

				foreach ( string p in oldPaths.Where( s => !CIPUtils.isBlank( s ) && !s.ToLower().StartsWith( "eiport" ) ) )
				{
					paths.Add( p );
				}

				// Now our new path
				paths.Add( installLocation );

				// We want all the paths joined.
				string allPaths = paths.Aggregate( "", ( current, s ) => current + s + Environment.NewLine );

				// Finally we save the new paths. One path per line
				File.WriteAllText( filePath, allPaths );
				return true;
			}
			catch ( FileNotFoundException )
			{
				// In case of failure we simply write the current (location or EIPort) on the file, devoiding of other possible values. Since we don't know
				// what is in the file, creating a new one solves the problem. 
				string location = Path.GetDirectoryName( this.GetType().Assembly.Location );
				try
				{
					// When there is no file yet, it is created with only the install folder and no
					// EIPort line.
					File.WriteAllText(filePath, location);
					return true;
				}
				catch
				{
				}
			}
			catch
			{
			}
			return false;
		}

		internal bool LoadSetup( string xmlParams )
		{
			try
			{
				// The request is logged with its values masked before parsing, so even invalid XML
				// is recorded.
				EasyIntegrator.clientLog.logRequest( xmlParams );

				docSetup.LoadXml( xmlParams );
				setupElem = docSetup.DocumentElement;
				// We are the only method that always loads new setup, other that that do not try to load setup that was not passed.

				bool status = setupElem.Name.Equals( "Document" );

				if ( status )
				{
					try
					{
						XmlElement paramElem = CIPUtils.getElement( setupElem, "Params" );
						ei.communicationFields.setFields( paramElem );
						ei.configFields.setFields( paramElem );
                        this.updateDllPaths(ei.configFields.UserPath, "ProxyLocation.txt");
						// A port of 500 or lower is ignored, keeping whatever setFields assigned.
						int eiPort = CIPUtils.parseInt( paramElem.GetAttribute( CommunicationFields.EIPORT ), CommunicationFields.EI_PORT );
						// Let the user specify per company ports. Ignore if it's less than 500.
						if ( eiPort > 500 )
							ei.communicationFields.EiPort = eiPort;
						// Dropping the client makes executeServer create a new one for the port
						// that may just have changed.
						socketClient = null;
						ei.configFields.EncryptedSwipe = CIPUtils.isTrue( paramElem.GetAttribute( "EncryptedSwipe" ) );
					}
					catch ( Exception )
					{
						status = false;
					}
				}
				return status;
			}
			catch ( Exception )
			{
				// An exception leaves this method only when the document has no root after the
				// failure. Otherwise the setup is emptied and false is returned.
				if ( docSetup.DocumentElement == null )
					throw new Exception( "Invalid Xml String" );
				docSetup.DocumentElement.RemoveAll();
				return false;
			}
		}

		private bool docSetupOK()
		{
			try
			{
				return docSetup != null && docSetup.DocumentElement.Name.Equals( "Document" );
			}
			catch ( Exception )
			{
				return false;
			}
		}

		internal bool LoadDevices( string xmlParams )
		{
			string tempLoadString = "";
			try
			{
				if ( !docSetupOK() )
					throw new Exception( "Setup Not Loaded" );

				tempLoadString = xmlParams;

				XmlElement docElement = docSetup.DocumentElement;

				XmlDocument docTemp = new XmlDocument();
				docTemp.LoadXml( tempLoadString );
				XmlElement tempDocElement = docTemp.DocumentElement;
				// The source may be a "Devices" root or a document that contains one. Its children
				// replace the setup's Devices content.
				if ( !tempDocElement.Name.Equals( "Devices" ) )
					tempDocElement = CIPUtils.getElement( tempDocElement, "Devices" );
				XmlElement devices = CIPUtils.getElement( docSetup.DocumentElement, "Devices" );
				devices.InnerXml = tempDocElement.InnerXml;

				setupElem = docSetup.DocumentElement;

				return setupElem.Name.Equals( "Document" );
			}
			catch ( Exception )
			{
				return false;
			}
		}

		internal void register()
		{
			if ( docSetup == null || string.IsNullOrEmpty( setupString ) )
				throw new Exception( "Setup Not Loaded" );

			docRequest.LoadXml( setupString );
		}

		internal void includeSetup()
		{
			if ( !docSetupOK() )
				throw new Exception( "Setup Not Loaded" );
			// Every request starts as a full copy of the setup document.
			docRequest.LoadXml( docSetup.DocumentElement.OuterXml );

		}

		internal void transFieldsToXml( EasyIntegrator easyIntegrator, String customerRef, String paymentID, String trans )
		{
			ei = easyIntegrator;

			// This must run first, because it replaces docRequest. The other *ToXml methods then
			// add to that request.
			includeSetup();
			XmlElement transElem = ei.transFields.setFields( docRequest, trans );
			transElem.SetAttribute( "CustomerRef", customerRef );
			transElem.SetAttribute( "PaymentID", paymentID );
		}

		internal void fsaFieldsToXml()
		{
			ei.fsaTransFields.SetFields( docRequest );
		}

		internal void formFieldsToXml()
		{
			ei.formFields.SetFields( docRequest );
		}

		internal void customerFieldsToXml()
		{
			ei.customer.customerFields.setFields( docRequest );
		}

		internal string sendCommand( string command )
		{
			// This overload does no logging. The two-argument overload logs the masked request and
			// reply.
			return sendCommand( command, false, true );
		}

		internal string sendCommand( string command, bool loadSetup )
		{
			EasyIntegrator.clientLog.logRequest( command );
			string reply = sendCommand( command, loadSetup, true );
			EasyIntegrator.clientLog.logReply( reply );
			return reply;
		}

        /// <summary>
        /// Do a simple request to the socketserver in an attempt to see if there is a problem
        /// with the socketserver. This function assumes that it's been called inside a busy
        /// loop and thus it should perform as fast as possible.
        /// </summary>
        /// <returns></returns>
        internal bool tryToConnect()
		{
			try
			{
				string command = "EIVersion";	// as good as any perhaps smallest request.
				if ( docRequest == null || docRequest.DocumentElement == null )
					docRequest.LoadXml( "<Document/>" );
				XmlElement docElem = docRequest.DocumentElement;
				docElem.SetAttribute( "Command", command );
				docElem.SetAttribute( "ProxyVersion", "dll " + EasyIntegrator.ProxyVersion );
				//
				// loop while we try to connect to the EIServer, for CONNECTION_TIMEOUT at most
				//
				Stopwatch wait = Stopwatch.StartNew();
				// Connect is retried every 100 ms for up to CONNECTION_TIMEOUT (3000 ms), and the
				// server is restarted if its process is gone. The reply wait below gets another
				// 3000 ms, so a failure can take about 6 seconds.
				while ( !socketClient.Connect() )
				{
					if ( wait.ElapsedMilliseconds > CONNECTION_TIMEOUT )
						return false;
					if ( !IsServerRunning() )
						executeServer();
					Thread.Sleep( 100 );
				}
				// We are not connected.
				if ( !socketClient.isConnected )
				{
					return false;
				}
				// Good, we are connected, still, may not be destinations. Send our question.
				string str = "";
				socketClient.SendMessage( docRequest.OuterXml );
				//
				// since we have a primitive RPC, we need to wait for a whole reply, ended by ETX, from the server
				//
				wait.Restart();
				// A reply is complete only once ETX arrives.
				while ( !socketClient.RxMessage.Contains( SocketClient.ETX.ToString() ) )
				{
					if ( wait.ElapsedMilliseconds > CONNECTION_TIMEOUT )
						return false;
					Thread.Sleep( 100 );
				}
				//
				// get the reply
				//
				str = socketClient.RxMessage;
				// Removing the control characters also removes ETX and line breaks. A reply made
				// only of framing therefore counts as no connection.
				str = Regex.Replace( str, @"[\x00-\x1F]", "" );
				// We will be connected
				return !CIPUtils.isBlank( str );
			}
			catch ( Exception )
			{
				return false;
			}
		}

		internal string sendCommand( string command, bool loadSetup, bool execute )
		{
			// Just in case.
			if ( isBusy )
				return "";
			try
			{
				isBusy = true;
				//
				// clear context for outgoing request
				//
				ei.transFields.TransType = command;
				if ( execute )
				{
					// True means a server process was started, so the dialog waits for it to
					// accept connections. While the flag is set, ServerProcess_Disposed restarts a
					// server that exits.
					if ( executeServer() )
					{
						attempingConnection = true;
						DlgCommunicationAttempt dlgCommunicationAttempt = new DlgCommunicationAttempt( this );
						DialogResult attemptResult = dlgCommunicationAttempt.ShowDialog();
						dlgCommunicationAttempt.Dispose();
						attempingConnection = false;
						if ( attemptResult == DialogResult.Cancel )
							throw new Exception( "Unable to Connect" );
					}
				}
				//
				// Send our request 
				//
				using ( DlgProxy dlgProxy = new DlgProxy( this, ei, command, loadSetup, execute ) )
				{
					dlgProxy.ShowDialog();
					// DlgProxy records its failure instead of throwing, and it is rethrown here so
					// the catch below handles it.
					if ( dlgProxy.exception != null )
						throw dlgProxy.exception;
					return dlgProxy.result;
				}
			}
			catch ( Exception ex )
			{
				// The failure is stored as the result message, shown and logged. It is then
				// rethrown, so callers still see the exception.
				ei.resultsFields.ResultMessage = ex.Message;
				CIPUtils.showException( ex );
				EasyIntegrator.clientLog.log( ex );
				throw ex;
			}
			finally
			{
				isBusy = false;
			}
		}

		private bool IsServerRunning()
		{
			updateOldEIServer = UpdateOldEIServer.getInstance( ei.configFields.UserPath );
			return updateOldEIServer.isEIServerRunning();
		}

		internal bool executeServer()
		{
			try
			{
				bool serverProcessExists = IsServerRunning();
				// Returns false without changes when the process is running and the socket is
				// still connected.
				if ( serverProcessExists && socketClient != null && socketClient.isConnected && socketClient.isReallyConnected() )
				{
					//
					// Our socket client has a valid connection to the EIServer.
					//
					return false;
				}
				//
				// In debug mode connect to the configured debug port
				//
				if ( IN_TEST_MODE )
				{
					// Test mode uses the configured debug port and starts no process.
					socketClient = new SocketClient(_debugPort);
					return false;
				}
				int INT_SessionID = System.Diagnostics.Process.GetCurrentProcess().SessionId;
				// Each session gets its own port. For example, EiPort 9000 in session 2 gives
				// 9002, which is passed to the server as its argument.
				newPort = ei.communicationFields.EiPort + INT_SessionID;
				//
				// If we have no server process run some sort of request, else go right ahead to a comm attempt
				//
				if ( !serverProcessExists )
				{
					//
					// create our absolute paths
					//
					String sEISERVER = ei.configFields.UserPath;
					String sSEZipExe = String.Format( "{0}{1}", sEISERVER, SEZipExe );
					//
					// START EIServerUpdater checks
					//
					if ( !File.Exists( sEISERVER + EISERVEREXE ))
					{
						//
						// EIServer doesn't exist, so download and setup
						//
						DlgDownloadEiServer dldSetupEIServer = new DlgDownloadEiServer(ei.configFields);
						DialogResult dlgResult = dldSetupEIServer.ShowDialog();
						dldSetupEIServer.Dispose();
						// No means the user declined the download. Any result other than Yes is
						// treated as a failed download.
						if (dlgResult == DialogResult.No)
						{
							throw new Exception("MivoNoEIServer.exe Not Found");
						}
                        else if (dlgResult != DialogResult.Yes)
                        {
                            throw new Exception("Unable to Download MivoNoEIServer.exe");
                        }

                        // The downloaded updater must pass the signature check before it is run.
                        if (!CheckAuthentiCode.isExeSignedByPPP(sSEZipExe))
                            throw new Exception(sEISERVER + "EIServerUpdater.exe NOT verified as signed by MilaFen." + Environment.NewLine + Environment.NewLine + "Please contact MivoNo support at: 800-555-0100");
                        bool srupdated = UpdateAssembly(sEISERVER, sEISERVER);
                        if (!srupdated)
                            throw new Exception("Unable to Install MivoNoEIServer.exe");

					}
					//
					// END EIServeUpdater checks
					//
					socketClient = null;
					//
					// cleanup old events
					//
					if ( serverProcess != null )
						serverProcess.Exited -= new EventHandler( ServerProcess_Disposed );
					//
					// start the process via Process
					//
					serverProcess = Process.Start( sEISERVER + EISERVER, newPort.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
					//
					// add our new event for starting a new EIServer version
					//
					if ( serverProcess != null )
					{
						// Exited fires only when this is set. The handler was removed from the
						// previous process above, so one exit never triggers two restarts.
						serverProcess.EnableRaisingEvents = true;
						serverProcess.Exited += new EventHandler( ServerProcess_Disposed );
					}
					if ( socketClient == null )
						socketClient = new SocketClient( newPort );
					//
					// Get list of processes
					//
					if ( File.Exists( sSEZipExe ) && Process.GetProcesses().Any( p => p.ProcessName.Contains( EISERVER ) ) )
					{
						// The updater is deleted only once a process with the server's name is
						// running.
						File.Delete( sEISERVER + SEZipExe );
					}
				}
				//
				// final check
				//
				if ( socketClient == null )
				{
					socketClient = new SocketClient( newPort );
				}
			}
			catch ( Exception ex )
			{
				// Errors are shown here and reported as false, the same result as "nothing
				// started".
				CIPUtils.showException( "Error executing MivoNoEIServer. " + ex.Message );
				return false;
			}
			return true;
		}

		/// <summary>
		/// Exited is raised on a thread-pool thread. A restart happens only while the connection
		/// dialog is waiting.
		/// </summary>
		private void ServerProcess_Disposed( object sender, EventArgs e )
		{
			//
			// Server exited while still attempting to connect. Run again.
			//
			if ( attempingConnection )
				executeServer();
		}

		private bool UpdateAssembly( string downloadPath, string installLocation )
		{
			string bachArg = installLocation + "MoveDevices.bat";
			bool failure = false;
			try
			{
				if ( !File.Exists( downloadPath + SEZipExe ) )
					return false;
				// 	This will unzip the downloaded update
				Process seC = Process.Start( downloadPath + SEZipExe, SEZipArgs + "\"" + installLocation + "\"" );
				// The extractor must finish with exit code 0 before the batch file it unpacks can
				// be run.
				seC.WaitForExit();
				if ( seC.ExitCode != 0 )
				{
					failure = true;
					return false;
				}

				Process installer = Process.Start( bachArg, "\"" + installLocation + "\"" );
				// the batch file is deleted below, so the move must be complete first.
				if ( installer != null && !installer.HasExited )
					installer.WaitForExit();
				if ( installer == null || installer.ExitCode != 0 )
				{
					failure = true;
					return false;
				}
				return true;
			}
			catch ( Exception )
			{
				failure = true;
				return false;
			}
			finally
			{
				// The batch file and the updater are deleted whatever the outcome, so a failed
				// install needs a new download.
				if ( File.Exists( bachArg ) )
					File.Delete( bachArg );
				if ( File.Exists( downloadPath + SEZipExe ) )
				{
					File.Delete( downloadPath + SEZipExe );
				}
			}
		}

		internal bool stopEIServer()
		{
			try
			{
				// GetProcessesByName expects names without ".exe", so several spellings are tried.
				// If any Kill throws, the remaining ones are skipped and false is returned.
				Process[] ppProc = Process.GetProcessesByName( EISERVER );
				if ( ppProc.Length != 0 )
				{
					foreach ( Process theProc in ppProc )
						theProc.Kill();
				}
				ppProc = Process.GetProcessesByName( EISERVEREXE );
				if ( ppProc.Length != 0 )
				{
					foreach ( Process theProc in ppProc )
						theProc.Kill();
				}
				ppProc = Process.GetProcessesByName( "eiserverx" );
				if ( ppProc.Length != 0 )
				{
					foreach ( Process theProc in ppProc )
						theProc.Kill();
				}
			}
			catch ( Exception )
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Copies recursively when copySubDirs is true, and overwrites files that already exist in
		/// the destination.
		/// </summary>
		private static void DirectoryCopy( string sourceDirName, string destDirName, bool copySubDirs )
		{
			// Get the subdirectories for the specified directory.
			DirectoryInfo dir = new DirectoryInfo( sourceDirName );
			DirectoryInfo[] dirs = dir.GetDirectories();

			if ( !dir.Exists )
			{
				throw new DirectoryNotFoundException(
					"Source directory does not exist or could not be found: "
					+ sourceDirName );
			}

			// If the destination directory doesn't exist, create it. 
			if ( !Directory.Exists( destDirName ) )
			{
				Directory.CreateDirectory( destDirName );
			}

			// Get the files in the directory and copy them to the new location.
			FileInfo[] files = dir.GetFiles();
			foreach ( FileInfo file in files )
			{
				string temppath = Path.Combine( destDirName, file.Name );
				file.CopyTo( temppath, true );
			}

			// If copying subdirectories, copy them and their contents to new location. 
			if ( copySubDirs )
			{
				foreach ( DirectoryInfo subdir in dirs )
				{
					string temppath = Path.Combine( destDirName, subdir.Name );
					DirectoryCopy( subdir.FullName, temppath, copySubDirs );
				}
			}
		}
	}
}
