/*
 * Processor architecture values. X86 to PowerPC count 0 to 3, then Ia64 is set to 6, X64 to 9 and
 * NULL_ENUM_VALUE to 10.
 */
namespace ServerManagerService {
	public enum ArchitectureValues {
		X86,
		MIPS,
		Alpha,
		PowerPC,
		Ia64 = 6,
		X64 = 9,
		NULL_ENUM_VALUE = 10
	}
}
