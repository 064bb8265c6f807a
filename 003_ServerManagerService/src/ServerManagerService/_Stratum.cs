/*
 * Four stratum values, from Unspecified at 0 to Reserved at 3.
 */
namespace ServerManagerService {
	public enum _Stratum {
		Unspecified,
		PrimaryReference,
		SecondaryReference,
		Reserved
	}
}
