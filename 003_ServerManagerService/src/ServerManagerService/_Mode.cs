/*
 * Six modes on the default int base, from SymmetricActive at 0 to Unknown at 5.
 */
namespace ServerManagerService {
	public enum _Mode {
		SymmetricActive,
		SymmetricPassive,
		Client,
		Server,
		Broadcast,
		Unknown
	}
}
