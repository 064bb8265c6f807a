/*
 * Contract that gives an S state for an M model. It groups models into lists keyed by a uint, and
 * is told when a model's schedule is updated along with its state.
 */
using System.Collections.Generic;
using ServerManagerLibrary;

namespace ServerManagerService {
	public interface IExecutableStateDat<S, M> where S : BaseStateDat where M : BasePkNameModel {

		S GetState(M model);
		Dictionary<uint, List<M>> GetItemsGroupedBySchedule();
		void OnScheduleUpdated(M model, S state);
	}
}
