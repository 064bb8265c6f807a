using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// A protocol a session may start: its id and the class of its end.
	/// </summary>
	public class ProtocolConfiguration
	{
		public ushort Id { get; protected set; }

		public Type ProtocolType { get; protected set; }

		public ProtocolConfiguration(ushort id, Type protocolType)
		{
			Id = id;
			ProtocolType = protocolType;
		}

		protected ProtocolConfiguration()
		{
		}
	}

	/// <summary>
	/// A protocol read from the protocols section: the class is named by assembly file and class path, and
	/// the protocol's XML element may carry its settings.
	/// </summary>
	public class ProtocolConfigurationEx : ProtocolConfiguration
	{
		public string Assembly { get; private set; }

		public string ClassPath { get; private set; }

		public ProtocolConfigurationEx()
		{
		}

		public ProtocolConfigurationEx(ushort id, Type protocolType) : base(id, protocolType)
		{
		}

		public virtual void Initialize(ushort id, string assembly, string classPath, XmlNode xmlNode)
		{
			Id = id;
			Assembly = assembly;
			ClassPath = classPath;
			ProtocolType = LoadType(assembly, classPath);
		}

		/// <summary>
		/// The class from an assembly file beside the program; an assembly that is loaded already is used as it is.
		/// </summary>
		public static Type LoadType(string assembly, string classPath)
		{
			string name = Path.GetFileNameWithoutExtension(assembly);
			System.Reflection.Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
				?? System.Reflection.Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly));
			return asm.GetType(classPath, true);
		}
	}
}
