/*
 * Contract over group assignment models keyed by uint ids; Update takes a sender and returns a
 * uint.
 */
using ServerManagerLibrary;

namespace ServerManagerService {
	public interface IReferencesObject<T> where T : BaseGroupAssignmentModel {

		void RemoveReferences(uint id);
		uint Update(object sender, T model);
		void Delete(object sender, uint id);
	}
}
