/*
 * Event argument types that carry driver values to handlers as UInt16 numbers or strings; each has
 * an empty constructor and one that fills the fields, turning a bool into 1 or 0 through
 * Convert.ToUInt16.
 */
using System;

namespace PeldevioDriverSIMPLSharp
{
	public class ModuleRegisterEventArgs : EventArgs
	{
		public UInt16 registered;
		public string cpId;

		public ModuleRegisterEventArgs() 
		{
		}
		public ModuleRegisterEventArgs(bool registered, string cpId) 
		{
			this.registered = Convert.ToUInt16(registered);
			this.cpId = cpId;
		}
	}
	public class ServiceModuleLinkEventArgs : EventArgs
	{
		public UInt16 linked;

		public ServiceModuleLinkEventArgs() 
		{
		}
		public ServiceModuleLinkEventArgs(bool linked) 
		{
			this.linked = Convert.ToUInt16(linked);
		}
	}

	public class DigitalEventArgs : EventArgs
	{
		public UInt16 val;

		public DigitalEventArgs() 
		{
		}
		public DigitalEventArgs(bool digitalVal) 
		{
			val = Convert.ToUInt16(digitalVal);
		}
	}
	public class DigitalArrayEventArgs : EventArgs
	{
		public UInt16 val;
		public UInt16 index;

		public DigitalArrayEventArgs() 
		{
		}
		public DigitalArrayEventArgs(bool digitalVal, int index) 
		{
			val = Convert.ToUInt16(digitalVal);
			// Shifts a zero-based position to one-based, so index 0 arrives as 1; the cast is not
			// range-checked.
			this.index = (UInt16)(index +1);
		}
	}

	public class AnalogEventArgs : EventArgs
	{
		public UInt16 val;

		public AnalogEventArgs() 
		{
		}
		public AnalogEventArgs(int analogVal) 
		{
			// Stores the int as UInt16 without range checking, so callers must keep values within
			// 0 to 65535.
			val = (UInt16)analogVal;
		}
	}

	public class SerialEventArgs : EventArgs
	{
		public string val;

		public SerialEventArgs() 
		{
		}
		public SerialEventArgs(string serialVal) 
		{
			val = serialVal;
		}
	}
	public class SerialArrayEventArgs : EventArgs
	{
		public string val;
		public UInt16 index;

		public SerialArrayEventArgs() 
		{
		}
		public SerialArrayEventArgs(string serialVal, int index) 
		{
			val = serialVal;
			// Same zero-to-one-based shift as the digital array type: index 4 is sent as 5.
			this.index = (UInt16)(index +1);
		}
	}

	public class DriverRegisterEventArgs : EventArgs
	{
		public UInt16 registered;

		public DriverRegisterEventArgs() 
		{
		}
		public DriverRegisterEventArgs(bool registered) 
		{
			this.registered = Convert.ToUInt16(registered);
		}
	}
}
