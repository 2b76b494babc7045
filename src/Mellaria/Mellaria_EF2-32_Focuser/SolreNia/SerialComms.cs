using System;
using System.Collections.Specialized;
using System.IO.Ports;
using System.Resources;
using System.Linq;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Collections.Generic;

namespace SolreNia
{
	/// <summary>
	/// Wraps one SerialPort for a line-based controller. Commands hold m_commandLock. Replies are
	/// collected by DataReceived, and every received line is also queued for ResponseHandlerThread.
	/// </summary>
	public class SerialComms
	{
		public delegate void SerialPortEventHandler(int x, String s);
		public event SerialPortEventHandler OnSerialEvent;
		private const int INTERLINE_TIMEOUT_MS = 200; //wait up to 200ms after each line received for the next
		private bool	m_lensConnected;
		private bool	m_linkUp;

		private SerialPort		m_serialPort;
		private string			m_decoratedPortName;
		private StringCollection m_returnedLines;                           //All the returned lines for a given command, for use in buffer parsing functions
		private Queue<String>    m_spontaneousResponses;                    //responses not asked for.. eg: lens connect and disconnect, problem reports etc..
		private volatile string	 m_responseString;							//If we're looking for a response starting with given chars, put the chars here.
		private volatile bool	 m_receiveDone;								//Flag for ending the transmission which is receiving data in a call and return.
		private volatile bool    m_commandInProgress;						//flag to stop DataReceived from catching the readLine of the started transmission.   
		private volatile bool	 m_inReceiveHandler;						//to guarantee that buffer updates are finished before serial port closure.
		private object			 m_commandLock;								//flag to stop other comms while one is already in progress
		private int				 m_responseTime;							//Do not expect a response quicker than this, allow for this time as in the slowest responses
		private bool			 m_shuttingDown;							//Don't reset port if we're closing the driver!
		private Thread           m_responseThread;

		#region Constructor, Destructor and declarations
		public SerialComms()
		{
			m_returnedLines				= new System.Collections.Specialized.StringCollection();
			m_spontaneousResponses		= new Queue<String>();
			m_commandLock               = new Object();
		}

		public bool LinkUp
		{
			get { return m_linkUp; }
		}

		public bool LensConnected
		{
			get { return m_lensConnected; }
		}

		//Set and Get the Port name.
		public String Portname
		{
			get
			{
				return m_serialPort.PortName;
			}
			set
			{
				m_decoratedPortName = value;
			}
		}

		public String FullPortName
		{
			get
			{
				return m_decoratedPortName;
			}
		}
		#endregion
    	#region Handler for Serial data received
		//Main serial input data handler, all the response checking happens here 
		private void DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			String rString;
			int timeout;
			Stopwatch mtimer = new Stopwatch();

			//set up timers and tests depending on whether we are listening for individual OR mulitulpe response strings
			if (m_responseString != "")
				timeout = m_responseTime;
			else
				timeout = INTERLINE_TIMEOUT_MS;
			
			m_inReceiveHandler = true; //flag to prevent clearing of data etc while still updating!!

			mtimer.Start();

			do
			{
				//blocking structure = no prob, but header files do NOT show which have timeouts!
				if (m_serialPort.BytesToRead > 0)
				{
					// The timer restarts whenever bytes are pending, so the timeout counts from
					// the last data, not from the start of the handler.
					mtimer.Reset();
					mtimer.Start();
					// ReadLine blocks until "\r" arrives or this timeout passes. A timeout
					// exception leaves rString empty.
					m_serialPort.ReadTimeout = timeout;
					try
					{
						rString = m_serialPort.ReadLine();
					}
					catch (Exception)
					{
						rString = "";
					}
				}
				else
					rString = ""; //probably not needed

				//check for blanklines being sent back in any case (seeing a lot of them)
				if (rString != "" && rString != "\r")
				{
					// SendCommand clears this list before each write, so the first entry is the
					// first line received after that write.
					m_returnedLines.Add(rString);
					//we are going to look at all the returned lines received to see if there is anything that we take action upon, eg: lens changed.
					DoSpontaneousResponses(rString);
				}

				//detect end
				if (m_responseString != "" && rString.StartsWith(m_responseString)) //Single or last line in multi-line buffer
					break;
				
				if (mtimer.ElapsedMilliseconds >= timeout) //timeout tested FIRST so that if bytestoread is not zero but no \r
				   break;

				if ((m_serialPort.BytesToRead <= 0) && (m_responseString == "")) //break out on 0 if expecting no response command,  
					break;                                                       //otherwise wait for the timeout.

				//if we already closed the port... could be blocked waiting to read a new one...
				if (m_shuttingDown)
					break;
				
			} while (true);

			// Releases the wait loops in SendCommand and WaitForResponse.
			m_receiveDone = true;
            m_inReceiveHandler = false;
		}
		#endregion
		#region Wait for Response 
		public bool WaitForResponse(string s, int timeout)
		{
			Stopwatch mtimer = new Stopwatch();
			m_receiveDone		= false;
			m_responseString	= s;
			m_responseTime		= timeout;
			mtimer.Start();
			// A non-empty prefix makes DataReceived use this timeout and stop at the first line
			// starting with it.
			while ((m_receiveDone == false) && (timeout > mtimer.ElapsedMilliseconds))
			{
				Thread.Sleep(20);
			}
			// Returns false on timeout even if lines arrived. This list is not cleared here, so
			// lines left from an earlier command are also searched.
			if (timeout <= mtimer.ElapsedMilliseconds)
			{
				return false;
			}

			for (int i = 0; i < m_returnedLines.Count; i++)
			{
				if (m_returnedLines[i].StartsWith(m_responseString))
				{
					return true;
				}
			}

			return false;
		}

		//Non blocking wrapper for SendCommand that ignores response and does not time out.
		public void SendCommandWithNoResponse(string s)
		{
			if (m_serialPort == null)
				return;
			
			// Shares the lock with SendCommand but neither clears the returned lines nor waits for
			// a reply.
			Monitor.Enter(m_commandLock);

			// Holds off ResponseHandlerThread from dispatching queued lines while this command
			// runs.
			m_commandInProgress = true;
			m_responseString = "";		//to stop response handler

			if (m_serialPort.IsOpen)
			{
				try
				{
					m_serialPort.WriteLine(s);
				}
				catch (Exception)
				{
					if (OnSerialEvent!=null)
					{
						// -1 reports a failed write.
						OnSerialEvent(-1, "");
					}
				}
			}

			m_commandInProgress = false;
			Monitor.Exit(m_commandLock);
		}

		//if we are busy receiving wait for it to finish.. otherwise we may clear buffer data before it is finished finishing
		private void WaitUntilReceiverIdle(uint timeout)
		{
			Stopwatch mtimer = new Stopwatch();

			mtimer.Start();
			// Returns after the timeout even if the handler is still running.
			while (m_inReceiveHandler && (mtimer.ElapsedMilliseconds < timeout))
			{
				Thread.Sleep(50);
			}
		}
		#endregion
		#region Connect and Disconnect
		//port creation
		private void Initialize()
		{
			m_serialPort = new System.IO.Ports.SerialPort();
			m_serialPort.BaudRate = 115200;
			m_serialPort.DataBits = 8;
			m_serialPort.Parity   = Parity.None;
			m_serialPort.StopBits = StopBits.One;
			m_serialPort.WriteTimeout = 500;
			m_serialPort.ReadTimeout = 500;
			// Received lines end at CR, and WriteLine appends CR to every command.
			m_serialPort.NewLine = "\r";
			m_serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceived);

			m_commandInProgress	= false; //synchs the asynchronous responses with the synchronous waiting for responses in the commands/
			m_inReceiveHandler	= false;
			m_receiveDone		= false;
			// Cleared here so a port can be started again after ShutDown.
			m_shuttingDown		= false;
			m_linkUp			= false;

			m_responseThread = new System.Threading.Thread(ResponseHandlerThread);

			m_responseThread.Name = "Rx handler thread";
			m_responseThread.IsBackground = true;
			m_responseThread.Start(null);
		}

		//Subroutines for opening the serial port
		public string Startup()
		{
			if (m_linkUp) //may have been opened by both the focuser, dome, etc.. don't mess with this.
				return "Error: Link Already open";

			if (m_decoratedPortName != null)
			{
				// A fresh port every time, since ClosePort sets the field to null.
				Initialize(); //new serial port

				// "USB Serial Port (COM12)" becomes "COM12". A raw "COM3" stays "COM3".
				m_serialPort.PortName = GetPortNameFromDecoratedName(m_decoratedPortName); //if this is a raw port name already this will do nothing

				try
				{
					m_serialPort.Open(); 
					if (m_serialPort.IsOpen)
					{
						//Sent a series of return commands to clear any half-finished command first.
						SendCommand("\r\r\rrm0,1\r\r\rbl");
						// Only a "vs" reply containing "s:" is accepted. An empty reply after 8000
						// ms closes the port.
						string s = SendCommandWithSingleLineResponse("vs", 8000);
						
                        if (s.Contains("s:"))
						{
							m_linkUp = true;//we do not get "OK" returned from this card
							return s;
						}
						else 
						{
							//not a lens controller, close the port again.
							ShutDown();
							return "Error: No Mellaria Mount Found On Port.";
						}
					}
					else 
					{
						ShutDown();
						return "Error: Port Could Not be Opened.";
					}
				}
                catch (Exception e)
                {
					ShutDown();
					return "Error: " + e.Message;
				}
			}
			else
				return "Error: No Serial Port Selected.";
		}
		#endregion
		#region Actual Serial port Settings
		public void SendCommand(string s)
		{
			SendCommand(s, 1000);
		}

		public void SendCommand(string s, int timeout)
		{
			if (m_serialPort == null)
				return;
			
            Stopwatch mtimer = new Stopwatch();
            Monitor.Enter(m_commandLock);
            m_commandInProgress	= true;
			m_receiveDone		= false;
			// Clearing before the write keeps only this command's reply.
			m_returnedLines.Clear();
			// With no prefix, DataReceived ends when the buffer is empty or after a 200 ms gap
			// between lines.
			m_responseString = "";		//to stop response handler

			if (m_serialPort.IsOpen)
			{
                try
				{
					m_serialPort.WriteLine(s);
				}
                catch (Exception)
                {
					if (OnSerialEvent!=null)
					{
						OnSerialEvent(-1, "");
					}
					// A failed write ends the wait at once instead of running the full timeout.
					m_receiveDone = true; //end the wait
				}
			}


			mtimer.Start();
			// Returns after the timeout whether or not a reply came. If nothing arrives,
			// DataReceived never runs, so SendCommand(s) blocks the full 1000 ms.
			while ((m_receiveDone == false) && (timeout > mtimer.ElapsedMilliseconds) && !m_shuttingDown)
			{
				Thread.Sleep(10);
			}

			m_commandInProgress = false;
            Monitor.Exit(m_commandLock);
        }

        public string SendCommandWithSingleLineResponse(string s)
		{
			SendCommand(s);
			if (m_returnedLines.Count>0)
				return m_returnedLines[0];
			return "";
		}

        //for commands which are expected to take a while to complete
        public string SendCommandWithSingleLineResponse(string s, int timeout)
        {
            SendCommand(s, timeout);
            if (m_returnedLines.Count > 0)
                return m_returnedLines[0];
            return "";
        }

        //Enumerate serial port names
        public string[] GetSerialPortList()
		{
			int portCount = 0;
			string[] portNames = new string[0];
			// Keeps PnP names where a digit follows the last "COM" within 5 characters, e.g.
			// "(COM12)": the digit is 4 past "COM". Full names are returned, and Startup reduces
			// them to the port name.
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_PnPEntity");

			var entities = searcher.Get();
			// Sized for every entity, then trimmed to the matches below.
			Array.Resize(ref portNames, entities.Count);
			
			foreach (ManagementObject queryObj in entities)
			{
				try
				{
					var name = queryObj["Name"];
					if (name != null)
					{
						string s = name.ToString();
						int i;

						if (s.Contains("COM"))
						{
							//get port name
							i = s.LastIndexOf("COM");
							int lastDigit = s.LastIndexOfAny(new char[] {'0','1','2','3','4','5','6','7','8','9'});
							if (lastDigit > i && (lastDigit-i <= 5))
							{
								portNames[portCount++] = s;
							}
						}
					}
				}
				catch(Exception)
				{
				}
			}

			//trim array
			Array.Resize(ref portNames, portCount);

			CustomSerialPortSort sorter = new CustomSerialPortSort();
			Array.Sort(portNames, sorter);
			return portNames;
		}

		//tries to get the port from the friendly name
		private string GetPortNameFromDecoratedName(string pname)
		{
			try
			{
				if (pname.Contains("COM"))
				{
					//get port name
					int i = pname.LastIndexOf("COM");
					// The index is relative to "COM", so Substring(i, end) stops just before ")".
					int end = pname.Substring(i).IndexOf(")");
					if (end == -1) //report is not decorated at all!
					{
						end = pname.Substring(i).LastIndexOfAny(new char[] {'0','1','2','3','4','5','6','7','8','9'});
						return pname.Substring(i, end+1);
					}
					return pname.Substring(i, end);
				}
				else
					return pname;
			}
			catch (Exception)
			{
				// Any failure gives an empty port name.
				return "";
			}
		}

		private int GetBaud()
		{
			return m_serialPort.BaudRate;
		}


		//Close the serial port
		private void ClosePort()
		{
			try
			{
				// The link is marked down before Close, so it stays down even if Close throws.
				m_linkUp = false;
				if (m_serialPort != null)
					m_serialPort.Close();  //blocks until it's closed
				m_serialPort = null;
			}
			catch (Exception)
			{
			}
		}


		//General Shutdown function called when driver closes.
		public void ShutDown()
		{
			//stop response into buffer
			if (m_serialPort != null)
				m_serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceived);

			// Stops the DataReceived loop, the SendCommand wait and the response thread.
			m_shuttingDown = true;

			if (m_responseThread != null)
			{
				try
				{
					m_responseThread.Abort();
				}
				catch (Exception)
				{
				}
				// Waits at most 8 s for the thread to end.
				m_responseThread.Join(8000);
			}
			m_responseThread = null;
			
			ClosePort();
			m_returnedLines.Clear();
			m_spontaneousResponses.Clear();
		}

		//ensure shutdown called before garbage collection
		~SerialComms()
		{
			ShutDown();
			m_returnedLines = null;
			m_spontaneousResponses = null;
			m_commandLock = null;
		}
		#endregion

		#region	Line Ending Bits
		private bool InResponses(string s)
		{
			if (m_returnedLines.Count > 0)
			{
				for (int i=0; i<m_returnedLines.Count; i++)
				if (m_returnedLines[i].Contains(s))
					return true;
			}
			return false;
		}

		private string StripLineEnds(string s)
		{
			char[] charsToTrim = {'\r','\n'};
			return s.TrimEnd(charsToTrim);
		}
		#endregion

		//queues incoming lines for the response handler thread.
		private void DoSpontaneousResponses(string s)
		{
			lock (m_spontaneousResponses)
			{
				m_spontaneousResponses.Enqueue(s);
			}
		}

		//Thread which looks for responses when there is no running command running that might read the buffer.
		void ResponseHandlerThread(object anObject)
		{ 
			string s = null;

			while (!m_shuttingDown)
			{
				// Queued lines are not dispatched while a synchronous command is in progress.
				while (m_commandInProgress && !m_shuttingDown) //if we're busy doing a synchronous command and response leave it to that thread
				{
					Thread.Sleep(10);
				}

				//check for asynchronous events
				lock (m_spontaneousResponses)
				{
					if (m_spontaneousResponses.Count > 0)
						s = m_spontaneousResponses.Dequeue();
					else
						s = null;
				}				

				if (s != null)
				{
					//Lens detach/attach responses
					if ((s.Contains("Lens Disconnected")))
					{
						// -3 reports lens disconnected, -2 lens connected.
						m_lensConnected = false;
						if (!m_shuttingDown)
							OnSerialEvent(-3, "");
					}

					if ((s.Contains("Lens Connected")))
					{
						m_lensConnected = true;
						if (!m_shuttingDown)
							OnSerialEvent(-2, "");
					}

					// Every dequeued line is also raised as -4, including command replies and the
					// lens lines above.
					if (!m_shuttingDown)
						OnSerialEvent(-4, s);
				}
				else
				{
					// Polls the empty queue every 100 ms.
					Thread.Sleep(100);
				}
			}
		}

	}
        
}
