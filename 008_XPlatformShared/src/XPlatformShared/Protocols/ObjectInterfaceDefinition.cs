/*
 * Wraps an ObjectInterface received from the server and finds its members by name. Each lookup is
 * a case-sensitive linear search that returns the first match, or null when no member has that
 * name; InvokeMethodAsync and SubscribeAsync turn that null into an exception.
 */
using System;
using System.Linq;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// A server object as a client knows it from GET_INTERFACES.
	/// </summary>
	public class ObjectInterfaceDefinition
	{
		public ObjectInterface ObjectInterface { get; private set; }

		public ObjectInterfaceDefinition(ObjectInterface objectInterface)
		{
			ObjectInterface = objectInterface;
		}

		public Method GetMethod(string name)
		{
			return ObjectInterface.Methods.FirstOrDefault(m => m.Name == name);
		}

		public Event GetEvent(string name)
		{
			return ObjectInterface.Events.FirstOrDefault(e => e.Name == name);
		}

		public Variable GetVariable(string name)
		{
			return ObjectInterface.Variables.FirstOrDefault(v => v.Name == name);
		}

		public override string ToString()
		{
			return $"{ObjectInterface.Name} ({ObjectInterface.Id})";
		}
	}
}
