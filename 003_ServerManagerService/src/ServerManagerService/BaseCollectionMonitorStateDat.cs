/*
 * Adds item lookup and per-item alert clearing to a monitor state whose result model is a
 * collection. Clearing runs under a lock on the instance, drops the stored trigger history,
 * recomputes the collection state and saves it. The lookups read without locking.
 */
using ServerManagerLibrary;

namespace ServerManagerService {
    public class BaseCollectionMonitorStateDat : BaseMonitorStateDat {
        public BaseCollectionMonitorStateDat(HostModel hostModel, TemplateModel templateModel) : base(hostModel, templateModel) { }

        public SResultModel ClearAlertState(string key, string subKey, string message) {

            lock (this) {
                if (this.SResultModel.ResultModel is IResultModelCollection resultModel) {
                    var l = resultModel.Get(key, subKey);
                    if (l != null) {
                        // Clears only when the overall state ranks above Error in the enum;
                        // otherwise the item is left as is and null is returned.
                        if (this.SResultModel.State > HealthStatusType.Error) {
                            l.ResultModel.Clear(message);
                            this.FirstTriggeredResultModel = null;
                            this.ClearPreviousResultModels();
                            // Recomputes the collection state after the item is cleared, before
                            // marking dirty and saving.
                            resultModel.SetState();
                            this.isDirty = true;
                            this.Save();
                            return l;
                        }
                    }
                }
            }
            return null;
        }

        public virtual T Get<T>(string key) where T : BaseItemResultModel {
            if (this.SResultModel.ResultModel is IResultModelCollection resultModel) {
                // Passes a null sub key, and returns null when the item is missing or is not a T.
                return resultModel.Get(key, null)?.ResultModel as T;
            }
            return null;
        }
        public T Get<T>(string key, string subKey) where T : BaseItemResultModel {
            if (this.SResultModel != null) {
                if (this.SResultModel.ResultModel is BaseListCollectionResultModel rm) {
                    var y = rm.Get<T>(key, subKey);
                    if (y != null) {
                        return y;
                    }
                }
            }
            return null;
        }
    }
}
