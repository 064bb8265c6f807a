namespace ServerManagerLibrary
{
    /// <summary>The viewer options of the SNMP traps.</summary>
    public class SnmpTrapViewerOptionsViewModel : LogViewerOptionsViewModel
    {
        public SnmpTrapViewerOptionsViewModel() : base(LogTypes.SnmpTrap) { }
    }
}
