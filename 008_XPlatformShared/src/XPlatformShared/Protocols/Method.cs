/*
 * Describes a remote method and reads it from, or writes it to, the wire in one order: the base
 * class's part, then a UInt16 count and each parameter, then the return value. ReadVariables and
 * WriteVariables define this count-prefixed list format, which Event and ObjectInterface reuse.
 */
using System.IO;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// A method of an object interface: its parameters and its return value (VOID when it returns nothing).
	/// </summary>
	public class Method : ObjectBase
	{
		public Variable[] Parameters { get; private set; }

		public Variable ReturnValue { get; private set; }

		public Method(string name, Variable[] parameters, Variable returnValue) : base(name)
		{
			Parameters = parameters;
			ReturnValue = returnValue;
		}

		public Method(BinaryReader br) : base(br)
		{
			Parameters = ReadVariables(br);
			ReturnValue = new Variable(br);
		}

		public override void Serialize(BinaryWriter bw)
		{
			base.Serialize(bw);
			WriteVariables(bw, Parameters);
			// Written even when it is VOID, because the reading constructor always reads one.
			ReturnValue.Serialize(bw);
		}

		internal static Variable[] ReadVariables(BinaryReader br)
		{
			var variables = new Variable[br.ReadUInt16()];
			for (int i = 0; i < variables.Length; i++)
				variables[i] = new Variable(br);
			return variables;
		}

		internal static void WriteVariables(BinaryWriter bw, Variable[] variables)
		{
			bw.Write((ushort)variables.Length);
			foreach (var variable in variables)
				variable.Serialize(bw);
		}
	}
}
