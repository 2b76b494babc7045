using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FocuserStandIn;
using SolreNia;
using Xunit;

namespace SolreNia.Tests
{
	public class SerialCommsTests
	{
		//a link to a new stand-in focuser, with the events it raises
		private SerialComms Connect(FocuserDevice device, ConcurrentQueue<string> events)
		{
			SerialComms comms = new SerialComms();
			// Subscribed before Startup, so the events from Startup's own exchange with the device
			// are queued too.
			comms.OnSerialEvent += (x, s) => events.Enqueue(x + ":" + s);
			comms.Portname = device.PortPath;
			Assert.Contains("s:", comms.Startup());
			return comms;
		}

		private static void WaitFor(Func<bool> condition)
		{
			Stopwatch timer = Stopwatch.StartNew();
			while (!condition() && timer.ElapsedMilliseconds < 3000)
				Thread.Sleep(20);
		}

		[Fact]
		public void GetSerialPortListKeepsComPortsInComNumberOrder()
		{
			string file = Path.GetTempFileName();
			File.WriteAllLines(file, new string[] { "USB Serial Device (COM10)", "HID Keyboard Device", "Communications Port (COM3)",
				"Prolific USB-to-Serial Comm Port (COM4)", "Bluetooth Serial Link (COM3)" });
			// The variable is process-wide and stays set after this test.
			Environment.SetEnvironmentVariable("PNP_ENTITIES", file);

			// The name without COM is dropped; the rest are ordered COM3, COM4, COM10 by number,
			// and the two COM3 names fall back to string order.
			Assert.Equal(new string[] { "Bluetooth Serial Link (COM3)", "Communications Port (COM3)", "Prolific USB-to-Serial Comm Port (COM4)",
				"USB Serial Device (COM10)" }, new SerialComms().GetSerialPortList());
		}

		[Fact]
		public void StartupAnswersTheVersionLine()
		{
			SerialComms comms = new SerialComms();
			comms.Portname = new FocuserDevice().PortPath;

			Assert.Equal("EF2-32 stand-in vs:1.0", comms.Startup());
			Assert.True(comms.LinkUp);
			comms.ShutDown();
		}

		[Fact]
		public void StartupErrors()
		{
			SerialComms comms = new SerialComms();
			Assert.Equal("Error: No Serial Port Selected.", comms.Startup());

			comms.Portname = "/dev/null";
			string answer = comms.Startup();
			Assert.StartsWith("Error: ", answer);
			Assert.Contains("'/dev/null'", answer);

			//the COM port is taken from the decorated name
			comms.Portname = "USB Serial Device (COM3)";
			answer = comms.Startup();
			Assert.StartsWith("Error: ", answer);
			Assert.Contains("'COM3'", answer);
			Assert.False(comms.LinkUp);

			comms = Connect(new FocuserDevice(), new ConcurrentQueue<string>());
			Assert.Equal("Error: Link Already open", comms.Startup());
			Assert.True(comms.LinkUp);
			comms.ShutDown();
		}

		[Fact]
		public void CommandsGetTheDevicesAnswers()
		{
			SerialComms comms = Connect(new FocuserDevice(), new ConcurrentQueue<string>());

			Assert.Equal("DONE 500", comms.SendCommandWithSingleLineResponse("fa 500", 2000));
			comms.SendCommand("mf -20");
			// mf is relative: 500 - 20 = 480.
			Assert.Equal("480", comms.SendCommandWithSingleLineResponse("pf"));
			Assert.Equal("ERR", comms.SendCommandWithSingleLineResponse("xx"));

			comms.SendCommandWithNoResponse("fa 300");
			Assert.True(comms.WaitForResponse("DONE 300", 2000));
			// No further DONE arrives, so this waits the full 500 ms.
			Assert.False(comms.WaitForResponse("DONE 400", 500));
			Assert.Equal("300", comms.SendCommandWithSingleLineResponse("pf"));
			comms.ShutDown();
		}

		[Fact]
		public void DeviceReportsRaiseEventsAndSetLensConnected()
		{
			FocuserDevice device = new FocuserDevice();
			ConcurrentQueue<string> events = new ConcurrentQueue<string>();
			SerialComms comms = Connect(device, events);

			device.Report("Lens Connected");
			WaitFor(() => events.Contains("-4:Lens Connected"));
			Assert.True(comms.LensConnected);
			device.Report("Lens Disconnected");
			WaitFor(() => events.Contains("-4:Lens Disconnected"));
			Assert.False(comms.LensConnected);

			// Startup's exchange gives two OK answers and the version line; each report then comes
			// as a -4 line preceded by an empty -2 or -3 event.
			Assert.Equal(new string[] { "-4:OK", "-4:OK", "-4:EF2-32 stand-in vs:1.0", "-2:", "-4:Lens Connected", "-3:", "-4:Lens Disconnected" }, events);
			comms.ShutDown();
		}

		[Fact]
		public void ShutDownClosesTheLinkAndStartupOpensItAgain()
		{
			FocuserDevice device = new FocuserDevice();
			SerialComms comms = Connect(device, new ConcurrentQueue<string>());
			comms.SendCommand("fa 250");

			comms.ShutDown();
			Assert.False(comms.LinkUp);
			Assert.Contains("s:", comms.Startup());
			// The position lives in the device, so it survives closing and reopening the link.
			Assert.Equal("250", comms.SendCommandWithSingleLineResponse("pf"));
			comms.ShutDown();
		}
	}
}
