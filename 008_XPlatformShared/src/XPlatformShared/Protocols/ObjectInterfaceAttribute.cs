using System;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// Marks a method, property (variable) or event of a server object that clients may reach remotely.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
	public class ObjectInterfaceAttribute : Attribute
	{
	}
}
