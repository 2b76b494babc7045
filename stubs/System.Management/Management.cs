//Stand-in for Windows' WMI (System.Management), which Linux lacks: only what SolreNia.SerialComms calls.
//It answers the Win32_PnPEntity query from this machine's list of devices, the text file that the
//environment variable PNP_ENTITIES names, one device name a line; with no variable or no file there are no devices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
	public class ManagementObjectSearcher
	{
		/// <summary>
		/// The query is ignored here, unlike WMI, which runs it.
		/// </summary>
		public ManagementObjectSearcher(string query)
		{
		}

		public ManagementObjectCollection Get()
		{
			string path = Environment.GetEnvironmentVariable("PNP_ENTITIES");
			List<ManagementObject> devices = new List<ManagementObject>();
			if (path != null && File.Exists(path))
			{
				foreach (string name in File.ReadAllLines(path))
					devices.Add(new ManagementObject(name));
			}
			return new ManagementObjectCollection(devices);
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private List<ManagementObject> m_objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			m_objects = objects;
		}

		public int Count
		{
			get { return m_objects.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return m_objects.GetEnumerator();
		}
	}

	public class ManagementObject
	{
		private string m_name;

		public ManagementObject(string name)
		{
			m_name = name;
		}

		//a device has only its Name here
		public object this[string propertyName]
		{
			get { return propertyName == "Name" ? m_name : null; }
		}
	}
}
