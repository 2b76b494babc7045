using System;
using SolreNia;

namespace Example
{
	class Program
	{
		//connects to the port named, sends each line typed as a command and prints the answer
		static void Main(string[] args)
		{
			SerialComms comms = new SerialComms();

			//subscribe before Startup: the response thread raises the event without a null check
			comms.OnSerialEvent += (x, s) => Console.WriteLine("event " + x + ": " + s);

			Console.WriteLine("serial ports: " + String.Join(", ", comms.GetSerialPortList()));
			// The port name must be the first argument; with none given, args[0] throws.
			comms.Portname = args[0];
			Console.WriteLine(comms.Startup());

			string line;
			while ((line = Console.ReadLine()) != null)
				Console.WriteLine(comms.SendCommandWithSingleLineResponse(line));
			comms.ShutDown();
		}
	}
}
