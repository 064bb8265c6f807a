/*
 * Reads the data shared by every server-monitor template from a binary stream. The base
 * constructor gets the reader first; this layer then reads its own version byte, accepting only 1,
 * and an error-rate block. Derived constructors read their own version byte and fields after that,
 * so the order here must match the writer.
 */
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors
{
	public abstract class BaseServerMonitorTemplateCfg : BaseTemplateTypeCfg
	{
		protected BaseServerMonitorTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new ServerManagerLibrary.VersionException(this, version);
			ErrorRateCfg = new ErrorRateCfg(br);
		}

		private const byte VERSION_1 = 1;

		public ErrorRateCfg ErrorRateCfg;
	}

	public class ErrorRateCfg : Cfgs.BaseCfg
	{
		private const byte VERSION_1 = 1;

		public bool ErrorRateEnabled;
		public ThrottlePeriodTypes ErrorRateUnits;
		public ushort ErrorRatePeriodValue;
		public ushort ErrorRateThresholdValue;

		public ErrorRateCfg(BinaryReader br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new VersionException(this, version);
			ErrorRateEnabled = br.ReadBoolean();
			// On the stream the threshold comes before the period, and the units byte comes last,
			// which differs from the order the fields are declared in.
			ErrorRateThresholdValue = br.ReadUInt16();
			ErrorRatePeriodValue = br.ReadUInt16();
			ErrorRateUnits = (ThrottlePeriodTypes)br.ReadByte();
		}
	}
}
