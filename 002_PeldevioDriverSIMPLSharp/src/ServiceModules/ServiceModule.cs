/*
 * Base for service modules, adding a service id, room and state flags. Linked and Available raise
 * their events on every assignment, and Linked logs only when set true.
 */
using Crestron.SimplSharp;
using System;

namespace PeldevioDriverSIMPLSharp.ServiceModules
{
	public abstract class ServiceModule : Module
	{
		public string ServiceId { get; set; }
		public string SelectedRoom { get; set; }

		private bool linked = false;
		private bool available = false;

		public bool Active { get; set; } = false;

		public bool Polling { get; set; } = false;

		public override int StartDelayInMs => 5000; // Allow control point modules to register first

		public event EventHandler<ServiceModuleLinkEventArgs> ModuleLinked;
		public bool Linked
		{
			get
			{
				return linked;
			}
			// Assigning false raises ModuleLinked without logging.
			set
			{
				linked = value;

				if (linked)
				{
					Tools.log?.Print(GetType(), $"Successfully linked module <{cpId}> to its control point module");
				}

				ModuleLinked?.Invoke(this, new ServiceModuleLinkEventArgs(linked));
			}
		}

		public event EventHandler<DigitalEventArgs> ServiceAvailable;
		public bool Available
		{
			get
			{
				return available;
			}
			// ServiceAvailable fires on every set, including repeats of the same value.
			set
			{
				available = value;

				ServiceAvailable?.Invoke(this, new DigitalEventArgs(available));
			}
		}
	}
}
