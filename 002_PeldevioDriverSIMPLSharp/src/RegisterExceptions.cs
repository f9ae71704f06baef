/*
 * Declares two exception types that add nothing to Exception beyond a parameterless constructor
 * and one that passes its message to the base class.
 */
using System;
using Crestron.PeldevioAPI;
using Newtonsoft.Json.Linq;

namespace PeldevioDriverSIMPLSharp
{
	public class ServiceModuleRegisterException : Exception
	{
		public ServiceModuleRegisterException()
		{
		}

		public ServiceModuleRegisterException(string message):base(message)
		{}
	}

	public class DriverAlreadyRegisteredException : Exception
	{
		public DriverAlreadyRegisteredException()
		{
		}

		public DriverAlreadyRegisteredException(string message) : base(message)
		{}
	}
}
