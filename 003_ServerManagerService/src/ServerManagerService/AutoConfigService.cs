/*
 * Synchronizes the host list with computer objects found under a directory services entry.
 * ExecuteWithResult resets the per-run counters and lists, takes the state lock, resolves an
 * optional filter and the root DirectoryEntry, then walks its children. Computer objects go to
 * HandleComputerEntry, and other containers are descended by RecurseDirectoryEntry when
 * Model.Recurse is set. Each accepted computer becomes a new or updated HostModel and then gets
 * the configured host groups, template groups, templates, report groups and reports. When
 * Model.RemoveHosts is set, RemoveComputers then deletes auto-configured hosts that are no longer
 * found or no longer match the filter, and the shared counters and lists feed the result message
 * and completion action data.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Runs one auto-configuration job; the base class supplies Model, State, cts, logging and the
    /// action-data hooks overridden below.
    /// </summary>
    public class AutoConfigService : SuperExecutable<AutoConfigModel, AutoConfigsDat, AutoConfigStateDat> {

        /// <summary>
        /// Set only when the job names a directory service by id; its user name, password and
        /// domain are then copied onto newly created hosts.
        /// </summary>
        private DirectoryServiceModel dsModel = null;
        /// <summary>
        /// Run counters, zeroed at the start of each execution and reported in the result message.
        /// </summary>
        private int numberOfHostsAdded = 0;
        private int numberOfHostsUpdated = 0;
        private int numberOfHostsRemoved = 0;
        private int numberOfErrors = 0;

        public ResultTypes ResultType { get { return ResultTypes.AutoConfig; } }

        /// <summary>
        /// Per-host outcome rows collected by AddResult, AddDebug and AddError and passed to the
        /// completion action data.
        /// </summary>
        public List<MetaDataRow> results = new List<MetaDataRow>();
        /// <summary>
        /// Filled only by the catch in HandleComputerEntry(DirectoryEntry), which also raises
        /// numberOfErrors.
        /// </summary>
        public List<MetaDataRow> errors = new List<MetaDataRow>();

        public AutoConfigService(AutoConfigModel model, DateTime startDateTime, ISenderLogger logger) : base(AutoConfigsObject.Instance, model, startDateTime, logger)
        {

        }

        /// <summary>
        /// Directory attribute read for a computer's description.
        /// </summary>
        private static readonly string DESCRIPTION = "description";

        /// <summary>
        /// When filterService is null every computer passes the filter checks in
        /// HandleComputerEntry and RemoveComputers.
        /// </summary>
        private FilterModel filterModel = null;
        private DirectoryServiceFilterService filterService = null;

        /// <summary>
        /// Returns a result whose message summarizes the counters; connection and top-level
        /// enumeration failures are rethrown with the path and error attached, while per-host and
        /// per-subtree failures are only recorded.
        /// </summary>
        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            SResultModel result = new SResultModel(ResultType);

            // Reset here because the same instance may run again, and its lists and counters are
            // read after the run.
            results = new List<MetaDataRow>();
            errors = new List<MetaDataRow>();
            numberOfHostsAdded = 0;
            numberOfHostsUpdated = 0;
            numberOfHostsRemoved = 0;
            numberOfErrors = 0;

            // The lock is taken before the try, so a failed lock throws without reaching the
            // finally and does not release a lock held by another run.
            if (false == await State.LockAsync())
            {
                throw new Exception(Resources.ALREADY_RUNNING);
            }

            try
            { 

                //get filter
                filterModel = FiltersObject.Instance.dat.GetItem(Model.FilterId);
                // A filter id with no stored filter leaves filterService as it was.
                if (filterModel!=null) { 
                    filterService = new DirectoryServiceFilterService(filterModel);
                }

                // The root comes from a configured directory service id, an explicit path, or the
                // default entry; see GetDirectoryEntry.
                DirectoryEntry de = null;
                try
                {
                    /// all exceptions thrown here are assumed to be with respect to the connection parameters
                    de = GetDirectoryEntry();
                }
                catch (Exception e)
                {
                    //error opening
                    string ex = Resources.DIRECTORY_SERVICE_OPEN_ERROR;
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    data.Add(Resources.PATH, Model.Path);
                    data.Add(Resources.ERROR, e.Message);
                    throw ExceptionExtensions.Create(ex, data, e);
                }

                try
                {
                    // Only the immediate children are visited here; deeper levels are reached
                    // through RecurseDirectoryEntry.
                    foreach (DirectoryEntry child in de.Children)
                    {
                        // On cancellation the result is returned without a message and removal is
                        // skipped; the finally still releases the lock.
                        if (cts.IsCancellationRequested)
                        {
                            return result;
                        }

                        // Entries whose schema class is computer are hosts; any other class is
                        // treated as a container to descend into.
                        if (child.SchemaClassName == "computer")
                        {
                            HandleComputerEntry(child);
                        }
                        else if (Model.Recurse)
                        {
                            RecurseDirectoryEntry(child);
                        }
                    }
                }
                catch (Exception e)
                {
                    //error enumerating
                    string ex = Resources.DIRECTORY_SERVICE_ENUMERATE_ERROR;
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    data.Add(Resources.PATH, Model.Path);
                    data.Add(Resources.ERROR, e.Message);
                    throw ExceptionExtensions.Create(ex, data, e);
                }

                //see if we should remove unmanaged hosts
                if (Model.RemoveHosts)
                {
                    // Runs only after the whole tree has been processed, so hosts created in this
                    // run already exist when removal checks them.
                    RemoveComputers(de);
                }

                // Example: 3 added, 1 updated, 0 removed and 2 errors produce one line holding
                // those four key/value pairs.
                result.Message = (new Dictionary<string, object>()
                {
                    { Resources.AUTO_CONFIG_HOSTS_ADDED, numberOfHostsAdded},
                    { Resources.AUTO_CONFIG_HOSTS_UPDATED, numberOfHostsUpdated},
                    { Resources.AUTO_CONFIG_HOSTS_REMOVED, numberOfHostsRemoved},
                    { Resources.ERRORS, numberOfErrors},
                }).ToLine();

                Log(Level.Info, result.Message);

                return result;


            } finally {
                State.UnLock();
            }


        }

        /// <summary>
        /// A positive DirectoryServiceId wins over Path, and Path wins over the default entry; only
        /// the first case sets dsModel.
        /// </summary>
        private DirectoryEntry GetDirectoryEntry()
        {
            DirectoryEntry de;

            if (Model.DirectoryServiceId > 0)
            {
                dsModel = DirectoryServicesObject.Instance.Get(Model.DirectoryServiceId, true);
                de = DirectoryServicesHelper.GetDirectoryEntryFromPath(Model.Path, dsModel, logger);
            }
            else if (!String.IsNullOrEmpty(Model.Path))
            {
                // No user name or password is passed, so the entry binds with the credentials of
                // the running process.
                de = new DirectoryEntry(Model.Path);
            }
            else
            {
                de = DirectoryServicesObject.Instance.GetDefaultDirectoryEntry(Log);
            }

            return de;
        }


        /// <summary>
        /// Turns a directory entry into a host name and description, applies the filter and passes
        /// the rest on; any exception for this one entry is counted and stored in errors so the
        /// enumeration continues.
        /// </summary>
        private void HandleComputerEntry(DirectoryEntry child)
        {
            try
            {

                string host = child.Name;
                // Example: a child named CN=PC1 becomes PC1; names without the prefix are used
                // unchanged.
                if (host.StartsWith("CN="))
                {
                    host = host.Remove(0, 3);
                }

                string description = null;
                if (child.Properties.Contains(DESCRIPTION))
                {
                    // The as cast gives null when the attribute value is not a string.
                    description = child.Properties[DESCRIPTION].Value as string;
                }

                // Filtered-out computers are logged at debug level and are not counted as errors.
                if (filterService!=null && false == filterService.IsMatch(child))
                {
                    AddDebug(host, Resources.AUTO_CONFIG_SKIPPING_FILTER_EX);
                    return;
                }


                HandleComputerEntry(host, description);

            } catch (Exception ex)
            {
                numberOfErrors++;
                errors.Add(new MetaDataRow(child.Name, ex.Message));
            }
        }

        /// <summary>
        /// Builds the final host name, skips excluded or unmanaged hosts, creates or updates the
        /// host, then applies every configured assignment and raises the added and updated
        /// counters.
        /// </summary>
        private void HandleComputerEntry(string host, string description)
        {

            //append domain name as fqdn 
            if (!String.IsNullOrEmpty(Model.Domain))
            {
                // Example: PC1 with Domain corp.local or .corp.local both give PC1.corp.local.
                if (!Model.Domain.StartsWith("."))
                {
                    host += ".";
                }
                host += Model.Domain;

            }

            // Exclusions are matched against the name after the domain suffix is appended.
            if (Model.HostAssignmentsModel.Exclusions.Contains(host))
            {
                AddDebug(host, Resources.AUTO_CONFIG_SKIPPING_EXCLUSION_EX);
                return;
            }

            HostModel current = HostsObject.Instance.dat.GetItem(host);

            HostModel model;
            // A new host is flagged as managed by auto-config and stamped with this job's Id,
            // which RemoveComputers checks later.
            if (current == null)
            {

                model = new HostModel(host)
                {
                    Description = description,
                    IsManagedByAutoConfig = true,
                    AutoConfigId = Model.Id,
                };

                if (dsModel != null)
                {
                    model.UserName = dsModel.UserName;
                    model.Pswd = dsModel.Pswd;
                    model.Domain = dsModel.Domain;
                }
            }
            else
            {

                // Hosts that exist but are not flagged as managed by auto-config are never changed
                // by this job.
                if (false == current.IsManagedByAutoConfig)
                {
                    AddDebug(host, Resources.AUTO_CONFIG_SKIPPING_NOT_MANAGED_EX);
                    return;
                }

                // Works on a copy built from current; only the description is replaced before the
                // assignments below.
                model = new HostModel(current)
                {
                    Description = description,
                };
            }

            bool didUpdate = false;

            // Host groups are applied to every new host, and to existing hosts only when
            // SynchronizeHostGroups is set.
            if (model.IsNew || Model.HostAssignmentsModel.SynchronizeHostGroups)
            {
                var fg = GroupsObject.Instance.dat.GetItems(Model.HostAssignmentsModel.HostGroupsModel.Ids);
                int c = 0;
                foreach (var g in fg)
                {

                    // For a new host the first group returned is set with MoveGroup and the rest
                    // are added with AddId; with groups A and B the host is moved to A and also
                    // added to B.
                    if (model.IsNew && c == 0)
                    {
                        if (model.GroupAssignmentsModel.MoveGroup(g.Id))
                        {
                            didUpdate = true;
                            AddResult(host, Resources.AUTO_CONFIG_ASSIGNED_HOST_GROUP + ": " + g.Name);
                        }
                        
                    }
                    else if (model.GroupAssignmentsModel.AddId(g.Id))
                    {
                        didUpdate=true;
                        AddResult(host, Resources.AUTO_CONFIG_ASSIGNED_HOST_GROUP + ": " + g.Name);
                    }
                    c++;
                }
            }

            // A save happens only when the model reports changes; the template and report
            // assignments below run whether or not it was saved.
            if (model.IsDirty)
            {
                if (current == null)
                {
                    HostsObject.Instance.Create(this, model);
                    AddResult(host, Resources.ADDED);
                }
                else
                {
                    HostsObject.Instance.Update(this, model);
                    AddResult(host, Resources.UPDATED);
                }

                // Only creations count as added; an existing host is counted as updated once all
                // assignments are known.
                if (current == null)
                {
                    numberOfHostsAdded++;
                }

            }

            //handle templategroups
            foreach (var tg in GroupsObject.Instance.dat.GetItems(Model.HostAssignmentsModel.TemplateGroupsModel.Ids)) {
                // Each Assign call returning true is what sets didUpdate and writes a result line.
                if (HostsObject.Instance.AssignHostToTemplateGroup(this, tg.Id, model.Id, true))
                {
                    didUpdate = true;
                    AddResult(host, Resources.AUTO_CONFIG_ASSIGNED_TEMPLATE_GROUP + ": " + tg.Name);
                }
            }

            //handle templates
            foreach (var t in TemplatesObject.Instance.dat.GetItems(Model.HostAssignmentsModel.TemplatesModel.Ids))
            {
                if (HostsObject.Instance.AssignTemplateToHost(this, model.Id, t.Id))
                {
                    didUpdate = true;
                    AddResult(host, Resources.AUTO_CONFIG_ASSIGNED_TEMPLATE + ": " + t.Name);
                }
            }

            //handle reportgroups
            foreach (var rg in GroupsObject.Instance.dat.GetItems(Model.HostAssignmentsModel.ReportGroupsModel.Ids))
            {
                if (HostsObject.Instance.AssignHostToReportGroup(this, rg.Id, model.Id, true))
                {
                    didUpdate = true;
                    AddResult(host, Resources.AUTO_CONFIG_ASSIGNED_REPORT_GROUP + ": " + rg.Name);
                }
            }

            //handle reports
            foreach (var r in ReportsObject.Instance.dat.GetItems(Model.HostAssignmentsModel.ReportsModel.Ids))
            {
                if (HostsObject.Instance.AssignReportToHost(this, model.Id, r.Id))
                {
                    didUpdate = true;
                    AddResult(host, Resources.AUTO_CONFIG_ASSIGNED_REPORT + ": " + r.Name);
                }
            }

            // Uses the non-short-circuit &, so both sides are evaluated; an existing host counts
            // as updated only when a group, template or report assignment reported a change.
            if (false == model.IsNew & didUpdate)
            {
                numberOfHostsUpdated++;
            }

        }

        /// <summary>
        /// Walks one container; a failure anywhere in this subtree is logged through AddError and
        /// stops only this subtree, so the caller goes on with the container's siblings.
        /// </summary>
        private void RecurseDirectoryEntry(DirectoryEntry de)
        {
            try
            {
                /// quite verbose ... for truly detailed debugging
                if (Logger.Instance.LogDebug)
                {
                    Log(Level.Debug, Resources.DIRECTORY_SERVICES_QUERYING, new Dictionary<string, object>() { { Resources.PATH, de.Path } });
                }

                foreach (DirectoryEntry child in de.Children)
                {
                    if (cts.IsCancellationRequested)
                    {
                        // Break leaves this level only; each caller's loop checks cancellation on
                        // its own.
                        break;
                    }

                    if (child.SchemaClassName == "computer")
                    {
                        HandleComputerEntry(child);
                    }
                    else if (Model.Recurse)
                    {
                        RecurseDirectoryEntry(child);
                    }
                }
            }
            catch (Exception e)
            {

                Dictionary<string, object> data = new Dictionary<string, object>();
                data.Add(Resources.PATH, de.Path);
                data.Add(Resources.ERROR, e.Message);
                string line = data.ToLine();
                // Goes to results, not errors, and does not raise numberOfErrors.
                AddError(de.Path, Resources.DIRECTORY_SERVICE_ENUMERATE_ERROR + "  " + line);
            }


        }

        /// <summary>
        /// Checks every host under the configured host groups and deletes those owned by this job
        /// whose computer is no longer found under de or no longer matches the filter.
        /// </summary>
        private void RemoveComputers(DirectoryEntry de)
        {
            var fg = GroupsObject.Instance.dat.GetItems(Model.HostAssignmentsModel.HostGroupsModel.Ids);

            foreach (var g in fg)
            {
                foreach (var hostModel in HostsObject.Instance.GetAssignedHostTree(g))
                {
                    if (cts.IsCancellationRequested)
                    {
                        // Break ends only the current group's host loop; the outer loop still
                        // moves on to the next group.
                        break;
                    }

                    //only modify hosts that are managed by this directory entry
                    if (false == hostModel.IsManagedByAutoConfig) { continue; }

                    //assert - managed by
                    if (hostModel.AutoConfigId != 0 && hostModel.AutoConfigId != Model.Id) { continue; }

                    // The domain suffix added in HandleComputerEntry is trimmed so the lookup uses
                    // the bare computer name.
                    DirectoryEntry child = DirectoryServicesHelper.GetHostEntry(TrimFQDN(hostModel.Name), this, de);
                    //if the child no longer exists
                    if (child == null)
                    {
                        HostsObject.Instance.Delete(this, hostModel.Id);
                        numberOfHostsRemoved++;
                        AddResult(hostModel.ToString(), Resources.AUTO_CONFIG_REMOVED_HOST);

                    } else if (filterService!=null && false == filterService.IsMatch(child)) {
                        HostsObject.Instance.Delete(this, hostModel.Id);
                        numberOfHostsRemoved++;
                        AddResult(hostModel.ToString(), Resources.AUTO_CONFIG_REMOVED_HOST_FILTER);

                    }

                }
            }
        }

        /// <summary>
        /// Example: Domain corp.local and PC1.corp.local give PC1; a name without the suffix, or
        /// equal to the suffix alone (index 0), is returned unchanged.
        /// </summary>
        private string TrimFQDN(string hostName) {
            if (!String.IsNullOrEmpty(Model.Domain))
             {
                string fqdn = Model.Domain.StartsWith(".") ? Model.Domain : "." + Model.Domain;

                // LastIndexOf finds the last occurrence, and everything from that point to the end
                // is removed.
                int indexOf = hostName.LastIndexOf(fqdn);
                if (indexOf > 0) { 
                    hostName = hostName.Remove(indexOf);
                }
            }
            return hostName;
        }


        /// <summary>
        /// Records a result row and writes the same text to the history at Info level, as host
        /// followed by the message.
        /// </summary>
        private void AddResult(string host, string message)
        {
            results.Add(new MetaDataRow(host, message));
            message = host + ":  " + message;
            LogToHistory(Level.Info, message);
        }

        /// <summary>
        /// Skips are stored in results as well, but logged only at Debug level.
        /// </summary>
        private void AddDebug(string host, string message)
        {
            results.Add(new MetaDataRow(host, message));
            message = host + ":  " + message;
            LogToHistory(Level.Debug, message);
        }

        private void AddError(string path, string message)
        {
            results.Add(new MetaDataRow(path, message));
            message = path + ":  " + message;
            LogToHistory(Level.Error, message);
        }

        protected override ActionData CreateStartActionData()
        {
            return new AutoConfigActionData(ExecutableState.Started, Model) { };
        }

        /// <summary>
        /// Only the completed action data carries this run's results and errors lists.
        /// </summary>
        public override ActionData CreateCompleteActionData(SResultModel rm)
        {
            return new AutoConfigActionData(ExecutableState.Completed, Model, rm)
            {
                results = this.results,
                errors = this.errors
            };
        }

        protected override ActionData CreateErrorActionData(SResultModel rm)
        {
            return new AutoConfigActionData(ExecutableState.Errored, Model, rm);
        }

        protected override ActionData CreateRecoveredActionData(SResultModel result)
        {
            return new AutoConfigActionData(ExecutableState.Recovered, Model, result);
        }

        public override void NotifyClientsStateUpdated()
        {
            // The running flag comes from the manager, while the last result and times come from
            // State.
            var isRunning = ManagerObject.Instance.IsRunning(Model);
            roapObject.OnRunningStateUpdated(Model.Id, new MonitorStatusModel(isRunning, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));
        }

        /// <summary>
        /// Names the job by the inherited model's Name.
        /// </summary>
        public override string ToString()
        {
            return model.Name;
        }
    }
}
