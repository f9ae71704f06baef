/*
 * Base for all modules. Register waits StartDelayInMs, then under a shared mutex checks the
 * registered flag, takes the control point name as cpId and calls the subclass's AddModule. The
 * helper methods raise output events; their ref overloads first store the value in a
 * caller-supplied field.
 */
using Crestron.SimplSharp;
using System;

namespace PeldevioDriverSIMPLSharp.ServiceModules
{
	public abstract class Module
	{
		/// <summary>
		/// Empty until Register assigns it, so commands or events that use it before registration
		/// carry null.
		/// </summary>
		public string cpId { get; set; }

		private bool registered = false;
		public abstract int StartDelayInMs { get; }

		public event EventHandler<ModuleRegisterEventArgs> ModuleRegistered;
		/// <summary>
		/// The setter raises ModuleRegistered on every assignment, even when the value does not
		/// change.
		/// </summary>
		public bool Registered
		{
			get
			{
				return registered;
			}
			set
			{
				registered = value;
				ModuleRegistered?.Invoke(this, new ModuleRegisterEventArgs(registered, cpId));
			}
		}

		/// <summary>
		/// Register checks the registered flag but never sets it; the flag changes only through the
		/// Registered property.
		/// </summary>
		public void Register(string controlPointName)
		{
			// The sleep happens before the mutex is taken, so waiting modules do not hold the lock
			// during their delay.
			CrestronEnvironment.Sleep(StartDelayInMs);

			Tools.moduleRegisterMutex.WaitForMutex();

			try
			{
				Tools.log?.WhiteSpace();
				Tools.log?.Print(GetType(), "Registering new module...");

				if (registered)
				{
					throw new ServiceModuleRegisterException("Attempted to register module twice");
				}

				// An empty name throws; a null name throws NullReferenceException at .Length.
				// Either way no cpId is stored.
				if (controlPointName.Length > 0)
				{
					cpId = controlPointName;
				}
				else
				{
					throw new ServiceModuleRegisterException("No name found for module control point name parameter. A name that matches that of a control point must be provided");
				}

				AddModule();
			}
			finally
			{
				// Runs even when an exception is thrown, so a failed registration cannot leave the
				// mutex held for later modules.
				Tools.moduleRegisterMutex.ReleaseMutex();
			}
		}

		public abstract void AddModule();

		#region Module port helper methods

		public void SetDigitalOutput(EventHandler<DigitalEventArgs> signal, bool val)
		{
			if (signal != null)
			{
				signal(this, new DigitalEventArgs(val));
			}
		}

		/// <summary>
		/// The local field is assigned before the null check, so the cache updates even when the
		/// event has no subscribers.
		/// </summary>
		public void SetDigitalOutput(EventHandler<DigitalEventArgs> signal, bool val, ref bool local)
		{
			local = val;

			if(signal != null)
			{
				signal(this, new DigitalEventArgs(val));
			}
		}

		public void SetDigitalOutput(EventHandler<DigitalArrayEventArgs> signal, bool val, int index)
		{
			if (signal != null)
			{
				signal(this, new DigitalArrayEventArgs(val, index));
			}
		}

		public void SetAnalogOutput(EventHandler<AnalogEventArgs> signal, int val)
		{
			if (signal != null)
			{
				signal(this, new AnalogEventArgs(val));
			}
		}

		public void SetAnalogOutput(EventHandler<AnalogEventArgs> signal, int val, ref int local)
		{
			local = val;

			if (signal != null)
			{
				signal(this, new AnalogEventArgs(val));
			}
		}

		public void SetStringOutput(EventHandler<SerialEventArgs> signal, string val)
		{
			if (signal != null)
			{
				signal(this, new SerialEventArgs(val));
			}
		}

		public void SetStringOutput(EventHandler<SerialEventArgs> signal, string val, ref string local)
		{
			local = val;

			if (signal != null)
			{
				signal(this, new SerialEventArgs(val));
			}
		}

		public void SetStringOutput(EventHandler<SerialArrayEventArgs> signal, string val, int index)
		{
			if (signal != null)
			{
				signal(this, new SerialArrayEventArgs(val, index));
			}
		}

		public void SetStringOutput(EventHandler<SerialArrayEventArgs> signal, string val, int index, ref string local)
		{
			local = val;

			if (signal != null)
			{
				signal(this, new SerialArrayEventArgs(val, index));
			}
		}

		#endregion Module port helper methods
	}
}
