/*
 * State file for one AutoConfigModel, named by AutoConfigsObject.GetStateFileName; its behaviour
 * comes from BaseStateDat.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	public class AutoConfigStateDat : BaseStateDat
	{
		public AutoConfigStateDat(AutoConfigModel model) : base(AutoConfigsObject.GetStateFileName(model)) {}
	}
}
