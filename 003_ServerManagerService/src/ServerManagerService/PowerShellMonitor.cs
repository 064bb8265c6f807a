/*
 * Turns PowerShell monitor results into filtered report tables and saves each result row through a
 * repository session. PowerShellActionData is built for completed, triggered and critical actions,
 * and when the template hides information or trigger rows it filters the result table by its
 * LEVEL_IMAGE cells. PowerShellMonitor creates those action data objects, and on each result it
 * writes the rows to storage before the base processing runs. SqlServerTask only wires a SQL
 * Server task service to the data provider chosen by the template.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
	public class PowerShellActionData : MonitorActionData
	{
		readonly PowerShellMonitorModel model;


		public PowerShellActionData(ExecutableState state, MonitorModel container, SResultModel result) : base(state, container, result)
		{
			// The cast throws if the template's type model is not a PowerShellMonitorModel.
			model = (PowerShellMonitorModel) container.Template.TypeModel;
		}

		public override IEnumerable<DataTableEx> GetDataTables(bool isHtml = false)
		{
			var dataTable = ((PowerShellMonitorResultModel)SRM.ResultModel).DataTable;

			// With neither hide flag set, the original table is returned as is, without a copy.
			if (!model.HideInformation
				&& !model.HideTriggers)
			{
				yield return dataTable;
				yield break;
			}

			// Without a LEVEL_IMAGE column, rows cannot be classified, so the table is returned
			// unfiltered.
			var levelCol = dataTable.GetColumnFromKey("LEVEL_IMAGE");

			if (levelCol == null)
			{
				yield return dataTable;
				yield break;
			}

			var newDataTable = new DataTableEx(dataTable, false);

			foreach (var row in dataTable.Rows)
			{
				if (levelCol != null)
				{
					var val = row.Cells[levelCol.Index];

					// A row is kept only if its level cell is a Level of one of the four cases
					// below, so any other cell value or level drops the row.
					if (val is Level)
					{
						var level = (Level) val;

						switch (level)
						{
							case Level.Information:
								// For example, with HideInformation true and HideTriggers false,
								// information rows are skipped and warning, error and critical
								// rows are kept.
								if (model.HideInformation)
									continue;

								newDataTable.AddRow(row);
								break;

							case Level.Critical:
							case Level.Error:
							case Level.Warning:
								if (!model.HideTriggers)
									newDataTable.AddRow(row);
								break;
						}
					}
				}
			}

			yield return newDataTable;
		}
	}

	public class PowerShellMonitor : BaseServiceFunctionMonitor<PowerShellMonitorModel, PowerShellMonitorService>
	{
		public PowerShellMonitor(HostModel hostModel, ServerManagerLibrary.TemplateModel template, DateTime startDateTime, ISenderLogger observer) : base(hostModel, template, startDateTime, observer)
		{
			service = new PowerShellMonitorService(null, Host, typeModel, this);
		}

		protected override MonitorActionData CreateCompleteActionData(SResultModel result)
		{
			return new PowerShellActionData(ExecutableState.Completed, Model, result);
		}

		protected override MonitorActionData CreateTriggerActionData(SResultModel result)
		{
			return new PowerShellActionData(ExecutableState.Triggered, Model, result);
		}

		protected override MonitorActionData CreateCriticalActionData(SResultModel result)
		{
			return new PowerShellActionData(ExecutableState.CriticalTriggered, Model, result);
		}

		/// <summary>
		/// Saving is best effort: a failure is logged or swallowed, and base processing still runs
		/// afterwards.
		/// </summary>
		protected override async Task ProcessResultAsync(SResultModel srm, bool saveState, SResultModel irm = null)
		{
			// save to DB
			try
			{
				var cols = typeModel.ColumnsModel.Columns;

				using (var session = MonitorRepositoryFactory.Create(Model, cols, logger, cts.Token))
				{
					session.StartSession();
					try
					{
						foreach (var row in ((PowerShellMonitorResultModel)srm.ResultModel).DataTable.Rows)
						{
							var e = new DataRowEntry();

							// Cells are paired with columns by position, so each row must hold at
							// least as many cells as there are configured columns.
							for (var i = 0; i < cols.Count; i++)
							{
								var col = cols.Items[i];
								var cell = row.Cells[i];

								e.AddColumn(col, cell);
							}

							session.WriteToSession(e);
						}
						session.CommitSession();
					}
					catch (Exception)
					{
						// A failed write closes the session instead of committing it, and the
						// exception stops here, so the outer Log is not reached.
						session.CloseSession();
					}
				}
			}
			catch (Exception ex)
			{
				Log(ex);
			}

			await base.ProcessResultAsync(srm, saveState, irm);
		}
	}

	public class SqlServerTask : BaseServiceFunctionMonitor<SqlServerTaskModel, SqlServerTaskService>
	{
		public SqlServerTask(HostModel hostModel, ServerManagerLibrary.TemplateModel template, DateTime startDateTime, ISenderLogger observer) : base(hostModel, template, startDateTime, observer)
		{
			var provider = DataProvidersObject.Instance.Get(typeModel.DataProviderId, true);

			service = new ServerManagerWindowsLibrary.SqlServerTaskService(null, Host, typeModel, provider, this, cts);
		}
	}
}
