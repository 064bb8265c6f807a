/*
 * Reads size thresholds as up to three triples of enabled flag, amount and unit: delta, maximum
 * and, from version 3 onward, an alternative maximum. Versions 1 to 3 are accepted.
 */
using System.IO;

using ServerManagerLibrary;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Templates.DiskMonitors
{
  public class SizeCfg : BaseCfg
  {
    public bool DeltaEnabled;
    public decimal DeltaThreshold;
    public SizeThresholdUnitTypes DeltaUnits;

    public bool MaxEnabled;
    public decimal MaxThreshold;
    public SizeThresholdUnitTypes MaxUnits;

    public bool MaxOrEnabled;
    public decimal MaxOrThreshold;
    public SizeThresholdUnitTypes MaxOrUnits;

    private const byte VERSION_1 = 1;
    private const byte VERSION_2 = 2;
    private const byte VERSION_3 = 3;

    public SizeCfg(BinaryReader br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_3 || version == 0)
        throw new VersionException(this, version);

      this.DeltaEnabled = br.ReadBoolean();
      // Version 1 stores amounts as unsigned 64-bit integers, which are widened here to decimal.
      // From version 2 they are stored as decimals, so a fractional threshold such as 1.5 can only
      // come from newer data.
      this.DeltaThreshold = version > VERSION_1 ? br.ReadDecimal() : br.ReadUInt64();
      this.DeltaUnits = (SizeThresholdUnitTypes)br.ReadByte();
      this.MaxEnabled = br.ReadBoolean();
      this.MaxThreshold = version > VERSION_1 ? br.ReadDecimal() : br.ReadUInt64();
      this.MaxUnits = (SizeThresholdUnitTypes)br.ReadByte();

      // Version 1 and 2 data end after the maximum triple, leaving the MaxOr fields at false and
      // zero.
      if (version > VERSION_2)
      {
        this.MaxOrEnabled = br.ReadBoolean();
        this.MaxOrThreshold = br.ReadDecimal();
        this.MaxOrUnits = (SizeThresholdUnitTypes)br.ReadByte();
      }
    }
  }
}
