//Stand-in for the Mellaria EF2-32 focuser controller, which is hardware: it serves the controller's
//line protocol, as SolreNia.SerialComms uses it, on a pseudo-terminal that takes the place of its serial port.
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace FocuserStandIn
{
	public class FocuserDevice
	{
		private const int O_RDWR = 2;
		private const int O_NOCTTY = 0x100;
		private const int MOTOR_TIME_MS = 100;

		private int		m_master;
		private int		m_slave;
		private int		m_position;
		private object	m_writeLock = new Object();

		[DllImport("libc")] private static extern int posix_openpt(int flags);
		[DllImport("libc")] private static extern int grantpt(int fd);
		[DllImport("libc")] private static extern int unlockpt(int fd);
		[DllImport("libc")] private static extern IntPtr ptsname(int fd);
		[DllImport("libc")] private static extern int open(string path, int flags);
		[DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
		[DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
		[DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
		[DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

		public FocuserDevice()
		{
			m_master = posix_openpt(O_RDWR | O_NOCTTY);
			grantpt(m_master);
			unlockpt(m_master);
			PortPath = Marshal.PtrToStringAnsi(ptsname(m_master));

			//keep the slave open, so that reading the master goes on when the driver closes the port; raw, so nothing is echoed
			m_slave = open(PortPath, O_RDWR | O_NOCTTY);
			byte[] termios = new byte[256];
			tcgetattr(m_slave, termios);
			cfmakeraw(termios);
			tcsetattr(m_slave, 0, termios);

			Thread server = new Thread(Serve);
			server.IsBackground = true;
			server.Start();
		}

		//the path that the driver opens as its serial port
		public string PortPath { get; private set; }

		//sends a line as a report of the device's own, eg: "Lens Disconnected"
		public void Report(string s)
		{
			Send(s + "\r");
		}

		private void Send(string s)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(s);
			lock (m_writeLock)
				write(m_master, bytes, (IntPtr)bytes.Length);
		}

		//reads the commands; the answers to the lines of one read go out in one write
		private void Serve()
		{
			byte[] buffer = new byte[1024];
			string pending = "";
			int n;

			while ((n = (int)read(m_master, buffer, (IntPtr)buffer.Length)) > 0)
			{
				pending += Encoding.ASCII.GetString(buffer, 0, n);
				string answers = "";
				int i;
				while ((i = pending.IndexOf('\r')) >= 0)
				{
					string line = pending.Substring(0, i).Trim();
					pending = pending.Substring(i + 1);
					if (line != "") //blank lines are ignored
						answers += Answer(line) + "\r";
				}
				if (answers != "")
					Send(answers);
			}
		}

		private string Answer(string command)
		{
			int steps;
			if (command.StartsWith("rm") || command == "bl")
				return "OK";
			if (command == "vs")
				return "EF2-32 stand-in vs:1.0";
			if (command == "pf")
				return m_position.ToString();
			if ((command.StartsWith("fa ") || command.StartsWith("mf ")) && Int32.TryParse(command.Substring(3), out steps))
			{
				Thread.Sleep(MOTOR_TIME_MS);
				m_position = command.StartsWith("fa") ? steps : m_position + steps;
				return "DONE " + m_position;
			}
			return "ERR";
		}
	}

	class Program
	{
		//prints the port's path, then sends each line typed as a report of the device's own
		static void Main(string[] args)
		{
			FocuserDevice device = new FocuserDevice();
			Console.WriteLine(device.PortPath);
			string line;
			while ((line = Console.ReadLine()) != null)
				device.Report(line);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
