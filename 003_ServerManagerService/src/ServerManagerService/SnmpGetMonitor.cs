/*
 * Makes one SNMP get per run and turns it into a result. The result holds the variable and a
 * message labelled with the template's name, or with the OID when the name is empty. When Trigger
 * is on and the value matches, the state is Critical and the result also carries the threshold and
 * a triggered exception. The finished result is returned as an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Reads one SNMP variable of the host with the host's SNMP settings. With Trigger on, a value
    /// that meets the template's comparison is critical; a failed read is an error.
    /// </summary>
    public class SnmpGetMonitor : BaseFunctionMonitor
    {
        private readonly SnmpGetMonitorModel typeModel;

        public SnmpGetMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            // The template's type model is cast once here, so a template of another type fails at
            // construction.
            typeModel = (SnmpGetMonitorModel)template.TypeModel;
        }

        public override ResultTypes ResultType => ResultTypes.SnmpGet;

        public override Task<SResultModel> ExecuteWithResult(object sender)
        {
            // The result is created by the template's type model, which is why its ResultModel can
            // be cast to the SNMP get result below.
            var srm = Template.TypeModel.CreateResult();
            var rm = (SnmpGetMonitorResultModel)srm.ResultModel;
            rm.Name = typeModel.Name;

            var client = new SnmpClient(Host, Log);
            // First() throws when the client returns no variable, and that exception leaves this
            // method.
            var variable = client.Get(typeModel.Oid).First();
            rm.Variable = new SnmpVariableModelEx(variable);
            var name = string.IsNullOrEmpty(typeModel.Name) ? rm.Variable.Oid : typeModel.Name;
            rm.Message = $"{name}: {rm.Variable.Value}";

            // With Trigger off the result is always OK, whatever the value.
            if (typeModel.Trigger && ValueComparer.IsMatch(typeModel.OperandType, rm.Variable.Value, typeModel.Value, typeModel.MatchCase, typeModel.UseRegEx))
            {
                // The threshold text is the operand type and the template's value joined by a
                // space.
                rm.Threshold = $"{typeModel.OperandType} {typeModel.Value}";
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object>
                {
                    { Resources.NAME, name },
                    { Resources.VALUE, rm.Variable.Value },
                    { Resources.THRESHOLD, rm.Threshold },
                });
                rm.State = ResultState.Critical;
            }
            else
            {
                rm.State = ResultState.OK;
            }
            // EndTime is set for both outcomes.
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }
    }
}
