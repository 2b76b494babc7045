using System;
using System.Collections.Generic;

namespace SolreNia
{
	//Orders decorated port names such as "USB Serial Device (COM10)" by their COM number, so COM3 comes before COM10.
	public class CustomSerialPortSort : IComparer<string>
	{
		public int Compare(string x, string y)
		{
			int result = GetPortNumber(x).CompareTo(GetPortNumber(y));
			if (result != 0)
				return result;
			return String.Compare(x, y); //same number, ordinary string order
		}

		//the digits that follow the last "COM" in the name
		private int GetPortNumber(string s)
		{
			// "(COM10)" gives 10. With no "COM", LastIndexOf gives -1, so digits from index 2
			// count, otherwise 0.
			int i = s.LastIndexOf("COM") + 3;
			int number = 0;
			while (i < s.Length && Char.IsDigit(s[i]))
				number = number * 10 + (s[i++] - '0');
			return number;
		}
	}
}
