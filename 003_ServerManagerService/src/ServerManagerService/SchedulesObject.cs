/*
 * Keeps the stored schedule definitions and uses them to compute the next run time of every
 * template on every assigned host, and of every report and auto-config item. Fixed and real-time
 * schedules give each target its own time from its last run. Range schedules spread all the
 * targets that share a schedule over one interval, so that they run at evenly spaced times rather
 * than together. Entry points are Update, the full pass ReSchedule(DateTime, bool), and the
 * per-template methods. All of them end in MonitorsObject.SetNextTime or in the state's
 * SetNextTime followed by OnScheduleUpdated. The object works through the static Instance fields
 * of TemplatesObject, ReportsObject, AutoConfigsObject, MonitorsObject and GroupsObject, so those
 * must exist before any of these methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;
using XPlatformShared.Protocols;

namespace ServerManagerService
{
    /// <summary>
    /// Schedule store built on the named-item base class, with the schedule data kept in the
    /// inherited dat field. It also computes next run times for every object type that can point at
    /// a schedule.
    /// </summary>
    public class SchedulesObject : BaseNameDatObject<ScheduleModel, SchedulesDat>, ISchedulesObject, IReferencesObject<ScheduleModel>
    {
        private const string OBJECT_NAME = "Schedules Object";
        private const string OBJECT_DESC = "Implements schedule CRUD.";

        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed instance. Other
        /// objects reach the schedule logic through it.
        /// </summary>
        public static SchedulesObject Instance;

        /// <summary>
        /// The name, the description and a new SchedulesDat are handed to the base class, which
        /// owns dat from then on.
        /// </summary>
        public SchedulesObject() : base("E7372729096D4D80A2BDAB93E1C830EE", OBJECT_NAME, OBJECT_DESC, new SchedulesDat()) { Instance = this; }

        /// <summary>
        /// Picks the schedule that applies to a result state. With no error schedule
        /// (ErrorScheduleId 0) the regular schedule is always used. Otherwise Error or worse
        /// selects the error schedule. For example, state Warning with ErrorScheduleId 7 still
        /// returns the regular schedule.
        /// </summary>
        public ScheduleModel GetCurrentScheduleModel(SchedulesModel model, ResultState state)
        {
            if (model.ErrorScheduleId == 0)
                return dat.GetItem(model.ScheduleId);

            if (state >= ResultState.Error)
                return dat.GetItem(model.ErrorScheduleId);

            return dat.GetItem(model.ScheduleId);
        }

        /// <summary>
        /// Gets a schedule model.
        /// </summary>
        /// <param name="sender">The calling client component.</param>
        /// <param name="id">The schedule ID.</param>
        /// <returns>The schedule model object.</returns>
        [ObjectInterface]
        public ScheduleModel GetSchedule(object sender, uint id)
        {
            // The log call is made only when debug logging is on, which skips building the message
            // otherwise.
            if (Logger.Instance._LogDebug)
                Log(sender, Level.Debug, $"GetSchedule".AppendKvp(Resources.ID, id));

            return dat.GetItem(id);
        }

        /// <summary>
        /// The base class saves the change first. Then every template, host, report and auto-config
        /// tied to this schedule gets new run times from the new settings. The returned Id is the
        /// one the model carries after the base update.
        /// </summary>
        [ObjectInterface]
        public override uint Update(object sender, ScheduleModel model)
        {
            base.Update(sender, model);
            ReSchedule(model);
            return model.Id;
        }

        /// <summary>
        /// An id that is not found is ignored. Each of the three owner types is asked in turn for
        /// models that point at this schedule.
        /// </summary>
        [ObjectInterface]
        public override void Delete(object sender, uint id)
        {
            ScheduleModel model = dat.GetItem(id);
            if (model == null)
                return;

            // A non-null list means something still refers to the schedule, and it is passed to
            // ThrowReferenceException. All three checks come before base.Delete.
            List<BasePkNameModel> referencingModels = TemplatesObject.Instance.GetReferencingModels(model);
            if (referencingModels != null)
                model.ThrowReferenceException(referencingModels);

            referencingModels = ReportsObject.Instance.GetReferencingModels(model);
            if (referencingModels != null)
                model.ThrowReferenceException(referencingModels);

            referencingModels = AutoConfigsObject.Instance.GetReferencingModels(model);
            if (referencingModels != null)
                model.ThrowReferenceException(referencingModels);

            // This point is reached only after all three reference checks have returned null or
            // ThrowReferenceException has returned.
            base.Delete(sender, id);
        }

        /// <summary>
        /// Unlike Delete, this does not refuse when references exist. It asks templates, reports
        /// and auto-configs to drop their references to the schedule. An unknown id does nothing.
        /// </summary>
        public void RemoveReferences(uint id)
        {
            ScheduleModel model = dat.GetItem(id);
            if (model == null)
                return;

            TemplatesObject.Instance.RemoveReferencingModels(model);
            ReportsObject.Instance.RemoveReferencingModels(model);
            AutoConfigsObject.Instance.RemoveReferencingModels(model);
        }

        /// <summary>
        /// Builds the default group tree and the built-in schedules. Each schedule goes through
        /// CreateDefaultObject, which finds existing ones by name. A second call therefore updates
        /// changed defaults instead of creating duplicates.
        /// </summary>
        public void CreateDefaultObjects(object sender)
        {
            // Three top-level groups of the Schedule explorer type. The fixed and range groups
            // become parents of the sub-groups below.
            GroupModel groupSchedules = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.Schedule, Resources.SCHEDULE_FIXED);
            GroupModel groupRanges = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.Schedule, Resources.SCHEDULE_RANGES);
            GroupModel groupRealTime = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.Schedule, Resources.REAL_TIME);

            // Sub-groups are created under their parent group model. The same minute and hourly
            // resource names are used under both the fixed and the range parents.
            GroupModel groupFixedSchedulesSeconds = GroupsObject.Instance.CreateGroupModel(sender, Resources.SCHEDULE_SECONDS, groupSchedules);
            GroupModel groupFixedSchedulesMinutes = GroupsObject.Instance.CreateGroupModel(sender, Resources.SCHEDULE_MINUTES, groupSchedules);
            GroupModel groupFixedSchedulesHourly = GroupsObject.Instance.CreateGroupModel(sender, Resources.SCHEDULE_HOURLY, groupSchedules);
            GroupModel groupFixedSchedulesDaily = GroupsObject.Instance.CreateGroupModel(sender, Resources.SCHEDULE_DAILY, groupSchedules);
            GroupModel groupFixedSchedulesWeekly = GroupsObject.Instance.CreateGroupModel(sender, Resources.SCHEDULE_WEEKLY, groupSchedules);
            GroupModel groupFixedSchedulesMonthly = GroupsObject.Instance.CreateGroupModel(sender, Resources.SCHEDULE_MONTHLY, groupSchedules);
            GroupModel groupRangedSchedulesMinutes = GroupsObject.Instance.CreateGroupModel(sender, Resources.SCHEDULE_MINUTES, groupRanges);
            GroupModel groupRangedSchedulesHourly = GroupsObject.Instance.CreateGroupModel(sender, Resources.SCHEDULE_HOURLY, groupRanges);

            #region Seconds

            AddFixedSecondsScheduleModel(sender, groupFixedSchedulesSeconds, 1);
            AddFixedSecondsScheduleModel(sender, groupFixedSchedulesSeconds, 5);
            AddFixedSecondsScheduleModel(sender, groupFixedSchedulesSeconds, 10);
            AddFixedSecondsScheduleModel(sender, groupFixedSchedulesSeconds, 15);
            AddFixedSecondsScheduleModel(sender, groupFixedSchedulesSeconds, 20);
            AddFixedSecondsScheduleModel(sender, groupFixedSchedulesSeconds, 30);

            #endregion
            #region Minutes

            AddFixedMinutesScheduleModel(sender, groupFixedSchedulesMinutes, 1);
            AddFixedMinutesScheduleModel(sender, groupFixedSchedulesMinutes, 5);
            AddFixedMinutesScheduleModel(sender, groupFixedSchedulesMinutes, 10);
            AddFixedMinutesScheduleModel(sender, groupFixedSchedulesMinutes, 15);
            AddFixedMinutesScheduleModel(sender, groupFixedSchedulesMinutes, 20);
            AddFixedMinutesScheduleModel(sender, groupFixedSchedulesMinutes, 30);

            #endregion
            #region Hourly

            AddFixedHourlyScheduleModel(sender, groupFixedSchedulesHourly, 1);
            AddFixedHourlyScheduleModel(sender, groupFixedSchedulesHourly, 2);
            AddFixedHourlyScheduleModel(sender, groupFixedSchedulesHourly, 4);
            AddFixedHourlyScheduleModel(sender, groupFixedSchedulesHourly, 6);
            AddFixedHourlyScheduleModel(sender, groupFixedSchedulesHourly, 8);
            AddFixedHourlyScheduleModel(sender, groupFixedSchedulesHourly, 12);

            #endregion
            #region Daily

            // One daily schedule for each hour value 0 to 23, so 24 schedules. Using byte keeps
            // the value in the type the helper takes.
            for (byte hour = 0; hour < 24; hour++)
                AddFixedDailyScheduleModel(sender, groupFixedSchedulesDaily, hour);

            #endregion
            #region Weekly

            // Enum.GetValues yields all seven DayOfWeek values, giving one weekly schedule per
            // day.
            foreach (DayOfWeek dayOfWeek in Enum.GetValues(typeof(DayOfWeek)))
                AddFixedWeeklyScheduleModel(sender, groupFixedSchedulesWeekly, dayOfWeek);

            #endregion
            #region Monthly

            // Two monthly schedules, with DayOfMonth 1 and 0.
            AddFixedMonthlyScheduleModel(sender, groupFixedSchedulesMonthly, 1);
            AddFixedMonthlyScheduleModel(sender, groupFixedSchedulesMonthly, 0);

            #endregion

            #region Ranged Minutes

            AddRangesMinutesScheduleModel(sender, groupRangedSchedulesMinutes, 5);
            AddRangesMinutesScheduleModel(sender, groupRangedSchedulesMinutes, 10);
            AddRangesMinutesScheduleModel(sender, groupRangedSchedulesMinutes, 15);
            AddRangesMinutesScheduleModel(sender, groupRangedSchedulesMinutes, 20);
            AddRangesMinutesScheduleModel(sender, groupRangedSchedulesMinutes, 30);

            #endregion
            #region Ranged Hourly

            AddRangesHourlyScheduleModel(sender, groupRangedSchedulesHourly, 1);
            AddRangesHourlyScheduleModel(sender, groupRangedSchedulesHourly, 2);
            AddRangesHourlyScheduleModel(sender, groupRangedSchedulesHourly, 4);
            AddRangesHourlyScheduleModel(sender, groupRangedSchedulesHourly, 6);
            AddRangesHourlyScheduleModel(sender, groupRangedSchedulesHourly, 8);
            AddRangesHourlyScheduleModel(sender, groupRangedSchedulesHourly, 12);

            #endregion
            #region Ranged Other

            // Daily and weekly range schedules carry no interval value. Their distribution spans
            // the whole day or week.
            AddRangesScheduleModel(sender, groupRanges, FrequencyTypes.Daily);
            AddRangesScheduleModel(sender, groupRanges, FrequencyTypes.Weekly);
            AddRealTimeScheduleModel(sender, groupRealTime);

            #endregion
        }

        /// <summary>
        /// Each of these helpers builds one schedule model of a single type and frequency, sets the
        /// one field that frequency uses, and hands it to CreateDefaultObject. The value is a byte,
        /// so intervals are limited to 0–255.
        /// </summary>
        void AddFixedSecondsScheduleModel(object sender, GroupModel groupModel, byte val)
        {
            ScheduleModel scheduleModel = new ScheduleModel { Type = ScheduleTypes.Fixed };
            scheduleModel.FixedModel.FrequencyType = FrequencyTypes.Second;
            scheduleModel.FixedModel.EveryXSeconds = val;
            CreateDefaultObject(sender, groupModel, scheduleModel);
        }

        void AddFixedMinutesScheduleModel(object sender, GroupModel groupModel, byte val)
        {
            ScheduleModel scheduleModel = new ScheduleModel { Type = ScheduleTypes.Fixed };
            scheduleModel.FixedModel.FrequencyType = FrequencyTypes.Minute;
            scheduleModel.FixedModel.EveryXMinutes = val;
            CreateDefaultObject(sender, groupModel, scheduleModel);
        }

        void AddFixedHourlyScheduleModel(object sender, GroupModel groupModel, byte val)
        {
            ScheduleModel scheduleModel = new ScheduleModel { Type = ScheduleTypes.Fixed };
            scheduleModel.FixedModel.FrequencyType = FrequencyTypes.Hourly;
            scheduleModel.FixedModel.EveryXHours = val;
            CreateDefaultObject(sender, groupModel, scheduleModel);
        }

        void AddFixedDailyScheduleModel(object sender, GroupModel groupModel, byte val)
        {
            ScheduleModel scheduleModel = new ScheduleModel { Type = ScheduleTypes.Fixed };
            scheduleModel.FixedModel.FrequencyType = FrequencyTypes.Daily;
            // The hour passed in from the daily loop is turned into the schedule's time of day.
            scheduleModel.FixedModel.TimeOfDay = new TimeOfDay(val);
            CreateDefaultObject(sender, groupModel, scheduleModel);
        }

        void AddFixedWeeklyScheduleModel(object sender, GroupModel groupModel, DayOfWeek dayOfWeek)
        {
            ScheduleModel scheduleModel = new ScheduleModel { Type = ScheduleTypes.Fixed };
            scheduleModel.FixedModel.FrequencyType = FrequencyTypes.Weekly;
            scheduleModel.FixedModel.DayOfWeek = dayOfWeek;
            // Weekly and monthly defaults share the same TimeOfDay(1, 0) value.
            scheduleModel.FixedModel.TimeOfDay = new TimeOfDay(1, 0);
            CreateDefaultObject(sender, groupModel, scheduleModel);
        }

        void AddFixedMonthlyScheduleModel(object sender, GroupModel groupModel, byte val)
        {
            ScheduleModel scheduleModel = new ScheduleModel { Type = ScheduleTypes.Fixed };
            scheduleModel.FixedModel.FrequencyType = FrequencyTypes.Monthly;
            scheduleModel.FixedModel.DayOfMonth = val;
            scheduleModel.FixedModel.TimeOfDay = new TimeOfDay(1, 0);
            CreateDefaultObject(sender, groupModel, scheduleModel);
        }

        void AddRangesMinutesScheduleModel(object sender, GroupModel groupModel, byte val)
        {
            // Range schedules store their interval on RangeModel instead of FixedModel. The
            // distribution code reads it from there.
            ScheduleModel scheduleModel = new ScheduleModel { Type = ScheduleTypes.Range };
            scheduleModel.RangeModel.FrequencyType = FrequencyTypes.Minute;
            scheduleModel.RangeModel.EveryXMinutes = val;
            CreateDefaultObject(sender, groupModel, scheduleModel);
        }

        void AddRangesHourlyScheduleModel(object sender, GroupModel groupModel, byte val)
        {
            ScheduleModel scheduleModel = new ScheduleModel { Type = ScheduleTypes.Range };
            scheduleModel.RangeModel.FrequencyType = FrequencyTypes.Hourly;
            scheduleModel.RangeModel.EveryXHours = val;
            CreateDefaultObject(sender, groupModel, scheduleModel);
        }

        /// <summary>
        /// Only the frequency type is set. This matches DistributeDaily and DistributeWeekly, which
        /// never read EveryXMinutes or EveryXHours.
        /// </summary>
        void AddRangesScheduleModel(object sender, GroupModel groupModel, FrequencyTypes type)
        {
            ScheduleModel scheduleModel = new ScheduleModel { Type = ScheduleTypes.Range };
            scheduleModel.RangeModel.FrequencyType = type;
            CreateDefaultObject(sender, groupModel, scheduleModel);
        }

        /// <summary>
        /// Real-time schedules have no frequency to set here. Their fixed equivalent comes later
        /// from RealTimeModel.GetFixedScheduleModel.
        /// </summary>
        void AddRealTimeScheduleModel(object sender, GroupModel groupModel)
        {
            ScheduleModel scheduleModel = new ScheduleModel
            {
                Type = ScheduleTypes.RealTime
            };
            CreateDefaultObject(sender, groupModel, scheduleModel);
        }

        /// <summary>
        /// Creates or refreshes one default schedule, keyed by its generated name. The name is the
        /// lookup key, so two defaults with the same configuration string collapse into one.
        /// </summary>
        void CreateDefaultObject(object sender, GroupModel groupModel, ScheduleModel model)
        {
            // The name is derived from the settings, so a default whose settings change also
            // changes its name and becomes a new entry.
            model.Name = model.ConfigurationString();
            ScheduleModel result = dat.GetItem(model.Name);

            // A new schedule is placed in its group before Create stores it.
            if (result == null)
            {
                model.GroupAssignmentsModel.AddId(groupModel.Id);
                Create(sender, model);
            }
            else if (!result.IsEquivalent(model))   // update existing default entity if equivalency is changed.
            {
                // The stored Id is copied onto the new model before Copy. The stored item
                // therefore keeps its identity. The item is then re-grouped and passed through
                // Update, which also reschedules everything using it. When the existing item is
                // equivalent, nothing is touched, including its groups.
                model.Id = result.Id;
                result.Copy(model);
                result.GroupAssignmentsModel.AddId(groupModel.Id);
                Update(sender, result);
            }
        }

        /// <summary>
        /// This function calculates and assigns all TimeToExecute per schedule.
        /// </summary>
        /// <param name="dt">The time to use as now.</param>
        public void ReSchedule(DateTime dt, bool isMidnight = false)
        {
            // Drops seconds and fractions so every computed time starts on a whole minute. For
            // example, 10:42:37.500 becomes 10:42:00.
            dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);
            // One exception anywhere stops the rest of the pass and is only logged. A failure in
            // the template pass therefore skips reports and auto-configs for this run.
            try
            {
                Log(Level.Debug, $"{Resources.SCHEDULING}".AppendKvps(new Dictionary<string, object> { { Resources.TIME, dt }, { "isMidnight", isMidnight } }));
                // Templates go first: fixed times per template, then range distribution per
                // schedule. Reports and auto-configs then go through the generic path.
                ReScheduleTemplates(dt, isMidnight);

                ReSchedule(ReportsObject.Instance, dt, isMidnight);
                ReSchedule(AutoConfigsObject.Instance, dt, isMidnight);
            }
            catch (Exception ex)
            {
                Log(Level.Error, Resources.SCHEDULE_RESCHEDULE_ERROR, Resources.ERROR, ex.Message);
            }
        }

        /// <summary>
        /// Recomputes only what uses one schedule, after that schedule has been updated. The
        /// current time is taken locally because no time is passed in.
        /// </summary>
        void ReSchedule(ScheduleModel scheduleModel)
        {
            try
            {
                DateTime baseTime = DateTime.Now;
                // Truncated to the whole minute, the same way as in the full pass.
                baseTime = new DateTime(baseTime.Year, baseTime.Month, baseTime.Day, baseTime.Hour, baseTime.Minute, 0);

                // This loop matches only templates whose regular schedule is this one. Templates
                // that use it only as their error schedule are picked up by the range pass below,
                // and only when the schedule is a range.
                foreach (TemplateModel templateModel in TemplatesObject.Instance.dat.Items)
                {
                    uint scheduleId = templateModel.SchedulesModel.ScheduleId;
                    if (scheduleId != 0 && scheduleId == scheduleModel.Id)
                        ReScheduleTemplate(baseTime, templateModel, scheduleModel);
                }

                // Returns at once unless this schedule is a range, in which case all its
                // referencing templates are redistributed.
                ReScheduleTemplateRanges(baseTime, scheduleModel);

                // The generic overloads here act only on the group keyed by this schedule's Id.
                ReSchedule(ReportsObject.Instance, baseTime, scheduleModel);
                ReSchedule(AutoConfigsObject.Instance, baseTime, scheduleModel);
            }
            catch (Exception ex)
            {
                Log(Level.Error, Resources.SCHEDULE_RESCHEDULE_ERROR, Resources.ERROR, ex.Message);
            }
        }

        /// <summary>
        /// Reschedules selected templates and range schedules together at one given time. The
        /// dictionary keys are not used; only the values are iterated.
        /// </summary>
        public void ReSchedule(Dictionary<uint, TemplateModel> reScheduleTemplates, Dictionary<uint, ScheduleModel> reScheduleSchedules, DateTime now)
        {
            // A null dictionary is treated as empty, so either argument may be omitted.
            foreach (TemplateModel templateModel in reScheduleTemplates?.Values ?? Enumerable.Empty<TemplateModel>())
                ReSchedule(now, templateModel);

            foreach (ScheduleModel model in reScheduleSchedules?.Values ?? Enumerable.Empty<ScheduleModel>())
                ReScheduleTemplateRanges(now, model);
        }

        /// <summary>
        /// Full template pass. It has no try/catch of its own, so an exception propagates to the
        /// caller; ReSchedule(DateTime, bool) catches it.
        /// </summary>
        public void ReScheduleTemplates(DateTime now, bool isMidnight = false)
        {
            foreach (TemplateModel templateModel in TemplatesObject.Instance.dat.Items)
                ReSchedule(now, templateModel);

            // Every schedule is visited, and ReScheduleTemplateRanges ignores those that are not
            // ranges.
            foreach (ScheduleModel model in dat.Items)
                ReScheduleTemplateRanges(now, model, isMidnight);
        }

        public void ReScheduleTemplate(DateTime now, TemplateModel template)
        {
            // Sets each host's time from the regular schedule. The range schedules are then
            // redistributed, because moving one template changes the spacing of all the others
            // that share a range.
            ReSchedule(now, template);

            // Recalc ranges (i.e. in between error polls/execution)
            if (template.SchedulesModel.ScheduleId > 0)
            {
                // Range recalculation only happens if the id still resolves to a stored schedule.
                ScheduleModel scheduleModel = dat.GetItem(template.SchedulesModel.ScheduleId);
                if (scheduleModel != null)
                    ReScheduleTemplateRanges(now, scheduleModel);
            }

            // Recalc ranges (i.e. in between error polls/execution)
            if (template.SchedulesModel.ErrorScheduleId > 0)
            {
                // Error schedules are redistributed as well, since hosts in error state may be
                // spread over them.
                ScheduleModel scheduleModel = dat.GetItem(template.SchedulesModel.ErrorScheduleId);
                if (scheduleModel != null)
                    ReScheduleTemplateRanges(now, scheduleModel);
            }
        }

        /// <summary>
        /// Looks up the regular schedule, which may be null, and lets the three-argument overload
        /// decide what to do for each host.
        /// </summary>
        public void ReSchedule(DateTime now, TemplateModel template)
        {
            ScheduleModel scheduleModel = Get(template.SchedulesModel.ScheduleId, false);
            ReScheduleTemplate(now, template, scheduleModel);
        }

        /// <summary>
        /// Sets per-host next times for one template. The order is: a missing schedule clears the
        /// times, a template without scan support uses the plain exclusion-window stepping in
        /// Schedule, and otherwise the regular or error schedule is chosen by each host's state.
        /// Disabled hosts are always skipped.
        /// </summary>
        void ReScheduleTemplate(DateTime now, TemplateModel template, ScheduleModel scheduleModel)
        {
            // With no regular schedule, each enabled host's next time is set to null.
            if (scheduleModel == null)
            {
                foreach (HostModel hostModel in TemplatesObject.Instance.GetAssignedHostTree(template))
                {
                    if (!hostModel.Enabled)
                        continue;

                    MonitorsObject.Instance.SetNextTime(hostModel, template, null);
                    if (Logger.Instance.LogDebug)
                        Log(Level.Debug,
                            Resources.SET_NEXT_TIME_TO_EXECUTE,
                            new Dictionary<string, object>
                            {
                                {Resources.HOST, hostModel},
                                {Resources.TEMPLATE, template},
                                {Resources.NEXT_TIME_TITLE, string.Empty},
                                {Resources.MESSAGE_ID, "1"}
                            });
                }

                return;
            }

            // Templates without scan support ignore the error schedule. Each host goes through
            // Schedule, which looks only at the DayTimeXModel window.
            if (!template.SupportsScan)
            {
                // if the plugin doesn't support any errors
                foreach (HostModel hostModel in TemplatesObject.Instance.GetAssignedHostTree(template))
                {
                    if (!hostModel.Enabled)
                        continue;

                    Schedule(scheduleModel, hostModel, template, now);
                }

                return;
            }

            // A missing error schedule falls back to the regular one, so later code never sees a
            // null error schedule.
            ScheduleModel errorScheduleModel = Get(template.SchedulesModel.ErrorScheduleId, false) ?? scheduleModel;
            // Range schedules are timed by ReScheduleTemplateRanges, not here.
            if (scheduleModel.Type == ScheduleTypes.Range)
            {
                // Without an error frequency, every host follows the regular range. Nothing
                // remains to do here.
                if (template.SchedulesModel.ErrorFrequencyEnabled == false) // if it is unlimited rerun the full regular
                    return;

                // Both schedules are ranges, so the range pass covers every host.
                if (errorScheduleModel.Type == ScheduleTypes.Range) // duplicate re-run, ignore
                    return;
            }

            // Reached with a regular Fixed or RealTime schedule, or with a regular Range and an
            // error schedule that is not a range.
            foreach (HostModel hostModel in TemplatesObject.Instance.GetAssignedHostTree(template))
            {
                if (!hostModel.Enabled)
                    continue;

                FixedScheduleModel fixedScheduleModel = null;
                // Warning or better uses the regular schedule, and Error or worse uses the error
                // schedule. With a regular Range, no case matches here. Healthy hosts then keep
                // the times set by the range pass, and only hosts in error get a fixed error time.
                if (MonitorsObject.Instance.GetState(hostModel, template).MonitorState <= ResultState.Warning)
                {
                    switch (scheduleModel.Type)
                    {
                        case ScheduleTypes.Fixed:
                            // The check needs an exact midnight, down to the millisecond.
                            if (now.Hour == 0 && now.Minute == 0 && now.Second == 0 && now.Millisecond == 0)
                            {
                                DateTime? nextTimeToExecute = MonitorsObject.Instance.GetState(hostModel, template).NextTimeToExecute;
                                // At midnight, a host already due at exactly now keeps that time
                                // instead of being recalculated.
                                if (nextTimeToExecute.HasValue && nextTimeToExecute.Value.Ticks == now.Ticks)   // want to skip the midnight schedule.
                                    continue;
                            }

                            fixedScheduleModel = scheduleModel.FixedModel;
                            break;
                        // A real-time schedule is turned into its fixed equivalent so the same
                        // calculation can run for it.
                        case ScheduleTypes.RealTime:
                            fixedScheduleModel = scheduleModel.RealTimeModel.GetFixedScheduleModel();
                            break;
                    }
                }
                else
                {
                    // An error schedule that is a range gives no case here and leaves
                    // fixedScheduleModel null.
                    switch (errorScheduleModel.Type)
                    {
                        case ScheduleTypes.Fixed:
                            fixedScheduleModel = errorScheduleModel.FixedModel;
                            break;
                        case ScheduleTypes.RealTime:
                            fixedScheduleModel = errorScheduleModel.RealTimeModel.GetFixedScheduleModel();
                            break;
                    }
                }

                // A null model, from a range schedule or a skipped case, leaves the host's
                // existing next time as it is.
                if (fixedScheduleModel != null)
                    ReScheduleTemplate(fixedScheduleModel, now, template, hostModel);
            }
        }

        /// <summary>
        /// Sets the next run time using only the schedule's DayTimeXModel. It is the first minute,
        /// from now onward, for which Contains is false. The verbose flag forces the debug log
        /// whatever the logger setting.
        /// </summary>
        public void Schedule(ScheduleModel scheduleModel, HostModel host, TemplateModel template, DateTime now, bool verbose = false)
        {
            // If now itself is not contained, the target is due immediately.
            if (!scheduleModel.DayTimeXModel.Contains(now))
            {
                MonitorsObject.Instance.SetNextTime(host, template, now);

                if (Logger.Instance.LogDebug || verbose)
                    Log(Level.Debug,
                        Resources.SET_NEXT_TIME_TO_EXECUTE,
                        new Dictionary<string, object>
                        {
                            {Resources.HOST, host},
                            {Resources.TEMPLATE, template},
                            {Resources.NEXT_TIME_TITLE, now},
                            {Resources.MESSAGE_ID, "9"}
                        });

                return;
            }

            DateTime nextTime = now;
            int iterCount = 0;
            // Steps forward one minute at a time. For example, if Contains were true from 09:00 to
            // 09:59 and now were 09:30, the loop would run 30 times and return 10:00.
            while (scheduleModel.DayTimeXModel.Contains(nextTime))
            {
                nextTime = nextTime.AddMinutes(1);  // iterate by minute up to a year
                iterCount++;
                // 525600 steps is 365 × 24 × 60 minutes. A window that never ends therefore yields
                // a time about one year ahead instead of looping forever.
                if (iterCount > 525600)
                    break;
            }

            MonitorsObject.Instance.SetNextTime(host, template, nextTime);

            if (Logger.Instance.LogDebug || verbose)
                Log(Level.Debug,
                    Resources.SET_NEXT_TIME_TO_EXECUTE,
                    new Dictionary<string, object>
                    {
                        {Resources.HOST, host},
                        {Resources.TEMPLATE, template},
                        {Resources.NEXT_TIME_TITLE, nextTime},
                        {Resources.MESSAGE_ID, "10"}
                    });
        }

        /// <summary>
        /// Computes one host's fixed next time and writes it only when it differs from the stored
        /// one, so unchanged schedules cause no state updates.
        /// </summary>
        private void ReScheduleTemplate(FixedScheduleModel model, DateTime now, TemplateModel template, HostModel host)
        {
            BaseMonitorStateDat monitorState = MonitorsObject.Instance.GetState(host, template);
            // The reference time is StartedAt when the template is not set to restart and a run
            // has started. Otherwise it is LastTimeExecuted, or DateTime.MinValue when the target
            // has never run.
            DateTime lastTime = !template.ExecutionEnabledModel.Restart && monitorState.StartedAt != null ? (DateTime) monitorState.StartedAt : monitorState.LastTimeExecuted ?? new DateTime();
            try
            {
                // The flag arguments are passed unchanged to FixedScheduleModel.CalculateNextTime,
                // which does the actual calculation.
                DateTime nextTime = model.CalculateNextTime(now, lastTime, false, false, true);
                // Comparing ticks treats a null stored time as different, so the first calculation
                // is always written.
                if (monitorState.NextTimeToExecute == null || monitorState.NextTimeToExecute.Value.Ticks != nextTime.Ticks)
                {
                    MonitorsObject.Instance.SetNextTime(host, template, nextTime);

                    if (Logger.Instance.LogDebug)
                        Log(Level.Debug,
                            Resources.SET_NEXT_TIME_TO_EXECUTE,
                            new Dictionary<string, object>
                            {
                                { Resources.HOST, host },
                                { Resources.TEMPLATE, template },
                                { Resources.NEXT_TIME_TITLE, nextTime },
                                { Resources.MESSAGE_ID, "2" }
                            });
                }
            }
            catch(Exception ex) // catch a possible infinite recursive loop error
            {
                Log(Level.Error, Resources.SCHEDULE_ERROR,
                    new Dictionary<string, object>
                    {
                        {Resources.HOST, host},
                        {Resources.TEMPLATE, template},
                        {Resources.ERROR, ex.Message}
                    });
                // After a failed calculation the error is logged and the next time is reset
                // through the overload that takes no time argument. The pass then goes on with
                // other hosts.
                MonitorsObject.Instance.SetNextTime(host, template);
            }
        }

        /// <summary>
        /// Collects every enabled host/template pair that should run on this range schedule now,
        /// and spreads them over its interval together.
        /// </summary>
        private void ReScheduleTemplateRanges(DateTime now, ScheduleModel scheduleModel, bool isMidnight = false)
        {
            if (scheduleModel.Type != ScheduleTypes.Range)
                return;

            // Keyed by the monitor hash code, so a host reached through more than one template
            // path is counted once. Dictionary order is the order of the time slots.
            Dictionary<ulong, MonitorModel> nextTimeTree = new Dictionary<ulong, MonitorModel>();
            foreach (TemplateModel templateModel in TemplatesObject.Instance.dat.GetAllReferencingItems(scheduleModel))
            {
                // Disabled templates and templates without a regular schedule take no slot.
                if (templateModel.Enabled == false || templateModel.SchedulesModel.ScheduleId == 0)
                    continue;

                // With an error frequency, a pair belongs here if this is the schedule its current
                // state selects. That is the regular schedule for Warning or better, and the error
                // schedule for worse states.
                if (templateModel.SchedulesModel.ErrorFrequencyEnabled)
                {
                    foreach (HostModel host in TemplatesObject.Instance.GetAssignedHostTree(templateModel))
                    {
                        if (host.Enabled == false)
                            continue;

                        MonitorModel monitor = new MonitorModel(host, templateModel);
                        // Checked before the state lookups, so a pair already added is neither
                        // re-added nor checked again.
                        if (nextTimeTree.ContainsKey(monitor.HashCode))
                            continue;

                        if (MonitorsObject.Instance.GetState(host, templateModel).MonitorState <= ResultState.Warning)
                        {
                            if (templateModel.SchedulesModel.ScheduleId == scheduleModel.Id)
                                nextTimeTree.Add(monitor.HashCode, monitor);
                        }
                        else if (templateModel.SchedulesModel.ErrorScheduleId == scheduleModel.Id)
                            nextTimeTree.Add(monitor.HashCode, monitor);
                    }
                }
                else
                {
                    // Without an error frequency, only the regular schedule counts, whatever the
                    // host's state.
                    foreach (HostModel host in TemplatesObject.Instance.GetAssignedHostTree(templateModel))
                    {
                        if (host.Enabled == false)
                            continue;

                        MonitorModel monitor = new MonitorModel(host, templateModel);
                        if (!nextTimeTree.ContainsKey(monitor.HashCode) && templateModel.SchedulesModel.ScheduleId == scheduleModel.Id)
                            nextTimeTree.Add(monitor.HashCode, monitor);
                    }
                }
            }

            // The distribution divides by the list length, so an empty list is never passed on.
            if (nextTimeTree.Count > 0)
                ReSchedule(scheduleModel.RangeModel, now, nextTimeTree.Values.ToList(), false);
        }

        /// <summary>
        /// Full pass for one object type, such as reports or auto-configs. Items come grouped by
        /// schedule id, and each group is timed by its schedule's type. Any exception ends the
        /// whole pass and is logged.
        /// </summary>
        public void ReSchedule<S, M>(IExecutableStateDat<S, M> roapObject, DateTime now, bool isMidnight = false) where S : BaseStateDat where M : BaseExecutableModel
        {
            try
            {
                foreach (KeyValuePair<uint, List<M>> keyValuePair in roapObject.GetItemsGroupedBySchedule())
                {
                    ScheduleModel sModel = dat.GetItem(keyValuePair.Key);
                    // A group whose schedule id no longer exists has every item's next time
                    // cleared. The owner is then told about the change.
                    if (sModel == null)
                    {
                        foreach (M model in keyValuePair.Value)
                        {
                            S state = roapObject.GetState(model);
                            state.SetNextTime(null);
                            roapObject.OnScheduleUpdated(model, state);

                            if (Logger.Instance.LogDebug)
                                Log(Level.Debug,
                                    Resources.SET_NEXT_TIME_TO_EXECUTE,
                                    new Dictionary<string, object> { { Resources.OBJECT, model }, { Resources.NEXT_TIME_TITLE, string.Empty }, { Resources.MESSAGE_ID, "3" } });
                        }
                    }
                    else
                        switch (sModel.Type)
                        {
                            // Fixed schedules give each item its own time from its last run.
                            case ScheduleTypes.Fixed:
                                ReSchedule(roapObject, now, sModel.FixedModel, keyValuePair.Value);
                                break;
                            case ScheduleTypes.Range:
                                // Only these four range frequencies are distributed. Any other
                                // frequency leaves the group's times unchanged.
                                switch (sModel.RangeModel.FrequencyType)
                                {
                                    case FrequencyTypes.Minute:
                                    case FrequencyTypes.Hourly:
                                    case FrequencyTypes.Daily:
                                    case FrequencyTypes.Weekly:
                                        ReSchedule(roapObject, now, sModel.RangeModel, keyValuePair.Value, isMidnight);
                                        break;
                                }

                                break;
                        }
                }
            }
            catch (Exception ex)
            {
                Log(Level.Error, Resources.SCHEDULE_RESCHEDULE_ERROR, Resources.ERROR, ex.Message);
            }
        }

        /// <summary>
        /// Same dispatch as the full pass, but only for the group whose key equals this schedule's
        /// Id. It is always called with isMidnight false, and an unknown schedule clears nothing.
        /// </summary>
        private void ReSchedule<S, M>(IExecutableStateDat<S, M> roapObject, DateTime now, ScheduleModel scheduleModel) where S : BaseStateDat where M : BaseExecutableModel
        {
            try
            {
                foreach (KeyValuePair<uint, List<M>> keyValuePair in roapObject.GetItemsGroupedBySchedule())
                {
                    if (keyValuePair.Key == scheduleModel.Id)
                        switch (scheduleModel.Type)
                        {
                            case ScheduleTypes.Fixed:
                                ReSchedule(roapObject, now, scheduleModel.FixedModel, keyValuePair.Value);
                                break;
                            case ScheduleTypes.Range:
                                switch (scheduleModel.RangeModel.FrequencyType)
                                {
                                    case FrequencyTypes.Minute:
                                    case FrequencyTypes.Hourly:
                                    case FrequencyTypes.Daily:
                                    case FrequencyTypes.Weekly:
                                        ReSchedule(roapObject, now, scheduleModel.RangeModel, keyValuePair.Value, false);
                                        break;
                                }

                                break;
                        }
                }
            }
            catch (Exception ex)
            {
                Log(Level.Error, Resources.SCHEDULE_RESCHEDULE_ERROR + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Selects how the monitor range distribution is computed. Any other frequency throws.
        /// Callers that wrap this in try/catch log the exception; the public template methods pass
        /// it on.
        /// </summary>
        private void ReSchedule(ScheduleRangeModel model, DateTime now, List<MonitorModel> containers, bool isMidnight = false)
        {
            switch (model.FrequencyType)
            {
                case FrequencyTypes.Minute:
                    DistributeMinutes(model, now, containers, isMidnight);
                    break;
                case FrequencyTypes.Hourly:
                    DistributeHourly(model, now, containers, isMidnight);
                    break;
                case FrequencyTypes.Daily:
                    DistributeDaily(model, now, containers, isMidnight);
                    break;
                case FrequencyTypes.Weekly:
                    DistributeWeekly(model, now, containers, isMidnight);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The whole minute interval is divided into equal gaps, one per monitor, starting from
        /// now. For example, every 15 minutes with 4 monitors gives 9,000,000,000 ticks / 4, which
        /// is 3.75 minutes apart. The list must be non-empty because of the division.
        /// </summary>
        private void DistributeMinutes(ScheduleRangeModel model, DateTime now, List<MonitorModel> containers, bool isMidnight)
        {
            TimeSpan totalInterval = new TimeSpan(model.EveryXMinutes * TimeSpan.TicksPerMinute);
            TimeSpan tsInterval = new TimeSpan(totalInterval.Ticks / containers.Count);
            ReSchedule(model, now, now, tsInterval, totalInterval, containers, isMidnight);
        }

        /// <summary>
        /// Same as the minute case, in hours. For example, every 2 hours with 3 monitors gives
        /// slots 40 minutes apart.
        /// </summary>
        private void DistributeHourly(ScheduleRangeModel model, DateTime now, List<MonitorModel> containers, bool isMidnight)
        {
            TimeSpan totalInterval = new TimeSpan(model.EveryXHours * TimeSpan.TicksPerHour);
            TimeSpan tsInterval = new TimeSpan(totalInterval.Ticks / containers.Count);
            ReSchedule(model, now, now, tsInterval, totalInterval, containers, isMidnight);
        }

        /// <summary>
        /// Spreads monitors over one day, starting at midnight of the current date. Today's
        /// excluded time is taken out of the spread, so monitors are spaced only across the time
        /// that is not excluded.
        /// </summary>
        private void DistributeDaily(ScheduleRangeModel model, DateTime now, List<MonitorModel> containers, bool isMidnight)
        {
            DateTime dt = new DateTime(now.Year, now.Month, now.Day);
            TimeSpan ts = new TimeSpan(TimeSpan.TicksPerDay); // total time for the day in ticks
            TimeSpan ts2 = ts; // the time to spread out between the containers throughout the day, by default the full day minus exclusions
            // The loop below stops as soon as this is less than a full day. For example, 6
            // excluded hours leave 18 hours, which spaces 3 monitors 6 hours apart.
            long exclusionTicks = model.DayTimeXModel.GetExclusionTicksToday(dt); // gets exclusion ticks for the rest of the day
            if (exclusionTicks > 0)
            {
                // While a whole day is excluded, the base moves one day ahead and the next day's
                // exclusion is read, for weekday offsets 1 to 6. This finds the first day that is
                // not fully blocked within a week.
                for (int weekday = 1; exclusionTicks >= TimeSpan.TicksPerDay && weekday < 7; exclusionTicks = model.DayTimeXModel.GetNextDayExclusionTicks(weekday++))
                    dt = dt.AddDays(1);

                // Seven fully excluded days leave nowhere to run, so distribution stops with an
                // error.
                if (exclusionTicks == TimeSpan.TicksPerDay)
                    throw new Exception(Resources.SCHEDULE_RESCHEDULE_DAILY_EXCLUSION_ERROR);

                if (exclusionTicks > 0)
                    ts2 = ts2.Subtract(new TimeSpan(exclusionTicks));
            }

            ts2 = new TimeSpan(ts2.Ticks / containers.Count);
            // The spread uses the shortened time for the gaps. The full day is still passed as the
            // total interval for the anchor and skip tests.
            ReSchedule(model, now, dt, ts2, ts, containers, isMidnight);
        }

        /// <summary>
        /// Spreads monitors over a week that starts at midnight on the Sunday of the current week.
        /// Exclusions for the next seven days are taken out of the spread.
        /// </summary>
        private void DistributeWeekly(ScheduleRangeModel model, DateTime now, List<MonitorModel> containers, bool isMidnight)
        {
            // If Sunday changes to a new week, i.e. if the date given was Sunday, "last week" will change to "this week".
            DateTime dt = now;
            dt = new DateTime(dt.Year, dt.Month, dt.Day);
            // Sunday is DayOfWeek 0. On a Wednesday, for example, this subtracts 3 days, and on a
            // Sunday it stays on the same day.
            dt = dt.AddDays(-1 * (int) dt.DayOfWeek);

            // The total equals 7 × TimeSpan.TicksPerDay, one full week.
            TimeSpan ts = new TimeSpan(6048000000000L); // total time for the week in ticks
            TimeSpan ts2 = ts; // the time to spread out between the containers throughout the week, by default the full week minus exclusions
            long exclusionTicks = model.DayTimeXModel.ExclusionTicksNext7Days; // gets exclusion ticks for the next 7 days
            if (exclusionTicks > 0)
            {
                // Exclusions covering the whole week leave no time to spread over.
                if (exclusionTicks >= 6048000000000)
                    throw new Exception(Resources.SCHEDULE_RESCHEDULE_WEEKLY_EXCLUSION_ERROR);

                if (exclusionTicks > 0)
                    ts2 = ts2.Subtract(new TimeSpan(exclusionTicks));
            }

            // Each monitor's gap is the time left after exclusions divided by the number of
            // monitors.
            ts2 = new TimeSpan(ts2.Ticks / containers.Count);
            ReSchedule(model, now, dt, ts2, ts, containers, isMidnight);
        }

        /// <summary>
        /// This function calculates range scheduling for templates
        /// </summary>
        /// <param name="scheduleModel">The schedule model to use</param>
        /// <param name="now">The date and time to use as now</param>
        /// <param name="baseTime">The base time to calculate the schedule from</param>
        /// <param name="tsInterval">The time interval between each container</param>
        /// <param name="totalInterval">The total interval to spread out during</param>
        /// <param name="models">The container list</param>
        private void ReSchedule(ScheduleRangeModel scheduleModel, DateTime now, DateTime baseTime, TimeSpan tsInterval, TimeSpan totalInterval, List<MonitorModel> models, bool isMidnight)
        {
            // used for testing exclusions
            FixedScheduleModel model = new FixedScheduleModel { FrequencyType = FrequencyTypes.Minute, EveryXMinutes = 1, DayTimeXModel = scheduleModel.DayTimeXModel };

            // Only the first monitor's last run is used as the anchor. If it falls within one
            // interval before baseTime, the cycle restarts from it so the rhythm stays the same.
            // For example, with baseTime 10:00, a 15-minute interval and a last run at 09:50,
            // 09:50 + 15 = 10:05 > 10:00, so baseTime becomes 09:50.
            if (models.Count > 0)
            {
                // A target that never ran maps to DateTime.MinValue, and MinValue plus the
                // interval is never after baseTime, so there is no anchoring.
                DateTime lastExecutedTime = MonitorsObject.Instance.GetState(models[0].Host, models[0].Template).LastTimeExecuted ?? new DateTime();
                if (lastExecutedTime < baseTime && lastExecutedTime + totalInterval > baseTime)
                    baseTime = lastExecutedTime;
            }

            // Slots that fall at or before now are collected here. They are packed after now once
            // the loop ends, rather than being set in the past.
            List<MonitorModel> insertNow = new List<MonitorModel>();
            foreach (MonitorModel container in models)
            {
                BaseMonitorStateDat state = MonitorsObject.Instance.GetState(container.Host, container.Template);
                DateTime? nextTime = state.NextTimeToExecute;

                // Nullable comparisons below are false when either side is null. A monitor with no
                // start or last run is therefore never skipped.
                DateTime? lastExecutedTime = !container.Template.ExecutionEnabledModel.Restart && state.StartedAt != null ? state.StartedAt : state.LastTimeExecuted;
                // A monitor that ran within the last gap and is already due within one interval
                // keeps its current time, except on the midnight pass. Its slot is still used up
                // by advancing baseTime, so the others stay spaced.
                if (!isMidnight && lastExecutedTime > now - tsInterval && nextTime <= now + totalInterval) // this is for instance where user changes schedule while template is in error state.
                {
                    if (Logger.Instance.LogDebug)
                        Log(Level.Debug, Resources.SET_NEXT_TIME_TO_EXECUTE_IGNORE,
                            new Dictionary<string, object>
                            {
                                {Resources.HOST, container.Host},
                                {Resources.TEMPLATE, container.Template},
                                {Resources.LAST_TIME, lastExecutedTime},
                                {Resources.NEXT_TIME_TITLE, nextTime},
                                {Resources.MESSAGE_ID, "10"}
                            });

                    baseTime = new DateTime(baseTime.Ticks + tsInterval.Ticks);
                    continue;
                }

                // Slots in the future are set directly. Each one is first moved past any exclusion
                // by the one-minute tester model.
                if (baseTime > now)
                {
                    // skip over exclusion days and set the next time to execute accordingly.
                    baseTime = model.UpdateNextTimeForExclusion(baseTime);
                    // A run in progress without restart keeps a time based on its start, shifted
                    // out of exclusions. baseTime still moves on for the next monitor.
                    DateTime newBaseTime = !container.Template.ExecutionEnabledModel.Restart && state.StartedAt != null ? model.UpdateNextTimeForExclusion((DateTime)state.StartedAt) : baseTime;

                    MonitorsObject.Instance.SetNextTime(container.Host, container.Template, newBaseTime);
                    if (Logger.Instance.LogDebug)
                        Log(Level.Debug,
                            Resources.SET_NEXT_TIME_TO_EXECUTE,
                            new Dictionary<string, object>
                            {
                                {Resources.HOST, container.Host},
                                {Resources.TEMPLATE, container.Template},
                                {Resources.NEXT_TIME_TITLE, newBaseTime},
                                {Resources.MESSAGE_ID, "4"}
                            });
                }
                else
                    insertNow.Add(container);

                // Every monitor, set or queued, uses up one gap, so slot positions depend on list
                // order.
                baseTime = new DateTime(baseTime.Ticks + tsInterval.Ticks);
            }

            // Queued monitors never get a time earlier than now.
            if (baseTime < now)
                baseTime = now;

            // Queued monitors get consecutive gaps from the current base. Taking the anchored
            // example with 5-minute gaps and three monitors, 09:50, 09:55 and 10:00 are all at or
            // before now (10:00), so all three are queued. The base ends at 10:05, and they
            // receive 10:05, 10:10 and 10:15, assuming no exclusions.
            foreach (MonitorModel container in insertNow)
            {
                // skip over exclusion days and set the next time to execute accordingly.
                baseTime = model.UpdateNextTimeForExclusion(baseTime);
                BaseMonitorStateDat state = MonitorsObject.Instance.GetState(container.Host, container.Template);
                DateTime newBaseTime = !container.Template.ExecutionEnabledModel.Restart && state.StartedAt != null ? model.UpdateNextTimeForExclusion((DateTime)state.StartedAt) : baseTime;

                MonitorsObject.Instance.SetNextTime(container.Host, container.Template, newBaseTime);
                if (Logger.Instance.LogDebug)
                    Log(Level.Debug,
                        Resources.SET_NEXT_TIME_TO_EXECUTE,
                        new Dictionary<string, object>
                        {
                            {Resources.HOST, container.Host},
                            {Resources.TEMPLATE, container.Template},
                            {Resources.NEXT_TIME_TITLE, newBaseTime},
                            {Resources.MESSAGE_ID, "5"}
                        });

                // Each gap advances from the time after exclusion, not from the slot before the
                // shift, so one excluded stretch pushes every later slot back.
                baseTime = new DateTime(baseTime.Ticks + tsInterval.Ticks);
            }
        }

        /// <summary>
        /// Fixed-schedule timing for reports or auto-configs. Disabled items are skipped. Each
        /// item's time is worked out from its own last run, and the owner is told only when the
        /// time changes.
        /// </summary>
        private void ReSchedule<S, M>(IExecutableStateDat<S, M> roapObject, DateTime baseTime, FixedScheduleModel scheduleModel, List<M> models) where S : BaseStateDat where M : BaseExecutableModel
        {
            foreach (M model in models)
            {
                if (!model.Enabled)
                    continue;

                S state = roapObject.GetState(model);
                // Same reference-time rule as the template version: the start time when not
                // restarting and started, otherwise the last run, otherwise DateTime.MinValue.
                DateTime lastTime = model.ExecutionEnabledModel.Restart == false && state.StartedAt != null ? (DateTime) state.StartedAt : state.LastTimeExecuted ?? new DateTime();
                try
                {
                    DateTime nextTime = scheduleModel.CalculateNextTime(baseTime, lastTime, false, false, true);
                    // No write and no OnScheduleUpdated call happens when the computed time equals
                    // the stored one.
                    if (state.NextTimeToExecute == null || state.NextTimeToExecute.Value.Ticks != nextTime.Ticks)
                    {
                        state.SetNextTime(nextTime);
                        roapObject.OnScheduleUpdated(model, state);

                        if (Logger.Instance.LogDebug)
                            Log(Level.Debug, Resources.SET_NEXT_TIME_TO_EXECUTE, new Dictionary<string, object> { { Resources.OBJECT, model }, { Resources.NEXT_TIME_TITLE, baseTime }, { Resources.MESSAGE_ID, "6" } });
                    }
                }
                catch (Exception ex)    // catch a possible infinite recursive loop error
                {
                    Log(Level.Error, Resources.SCHEDULE_ERROR, new Dictionary<string, object> { { Resources.OBJECT, model }, { Resources.ERROR, ex.Message } });
                    // On failure the state is reset through the no-argument SetNextTime and the
                    // owner is still told, so it sees the reset.
                    state.SetNextTime();
                    roapObject.OnScheduleUpdated(model, state);
                }
            }
        }

        /// <summary>
        /// Generic counterpart of the monitor range dispatch. Unknown frequencies throw to the
        /// caller's try/catch.
        /// </summary>
        private void ReSchedule<S, M>(IExecutableStateDat<S, M> roapObject, DateTime baseTime, ScheduleRangeModel scheduleModel, List<M> models, bool isMidnight) where S : BaseStateDat where M : BaseExecutableModel
        {
            switch (scheduleModel.FrequencyType)
            {
                case FrequencyTypes.Minute:
                    DistributeMinutes(roapObject, baseTime, scheduleModel, models, isMidnight);
                    break;
                case FrequencyTypes.Hourly:
                    DistributeHourly(roapObject, baseTime, scheduleModel, models, isMidnight);
                    break;
                case FrequencyTypes.Daily:
                    DistributeDaily(roapObject, baseTime, scheduleModel, models, isMidnight);
                    break;
                case FrequencyTypes.Weekly:
                    DistributeWeekly(roapObject, baseTime, scheduleModel, models, isMidnight);
                    break;
                // Not reached from the shown callers, which only pass the four listed frequencies.
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Divides the minute interval evenly among the items, starting from now. The list must be
        /// non-empty because of the division.
        /// </summary>
        private void DistributeMinutes<S, M>(IExecutableStateDat<S, M> roapObject, DateTime now, ScheduleRangeModel scheduleModel, List<M> models, bool isMidnight) where S : BaseStateDat where M : BaseExecutableModel
        {
            TimeSpan totalInterval = new TimeSpan(scheduleModel.EveryXMinutes * TimeSpan.TicksPerMinute);
            TimeSpan tsInterval = new TimeSpan(totalInterval.Ticks / models.Count);

            ReSchedule(roapObject, now, now, scheduleModel, tsInterval, totalInterval, models, isMidnight);
        }

        /// <summary>
        /// Hourly gaps work the same way. For example, 12 hours with 4 items gives 3-hour gaps.
        /// </summary>
        private void DistributeHourly<S, M>(IExecutableStateDat<S, M> roapObject, DateTime now, ScheduleRangeModel scheduleModel, List<M> models, bool isMidnight) where S : BaseStateDat where M : BaseExecutableModel
        {
            TimeSpan totalInterval = new TimeSpan(scheduleModel.EveryXHours * TimeSpan.TicksPerHour);
            TimeSpan tsInterval = new TimeSpan(totalInterval.Ticks / models.Count);
            ReSchedule(roapObject, now, now, scheduleModel, tsInterval, totalInterval, models, isMidnight);
        }

        /// <summary>
        /// Same exclusion handling as the monitor DailyDistribute. Here the base starts at now
        /// itself, not at midnight, and it moves a whole day ahead for each fully excluded day.
        /// </summary>
        private void DistributeDaily<S, M>(IExecutableStateDat<S, M> roapObject, DateTime now, ScheduleRangeModel scheduleModel, List<M> models, bool isMidnight) where S : BaseStateDat where M : BaseExecutableModel
        {
            DateTime baseTime = now;
            TimeSpan ts = new TimeSpan(TimeSpan.TicksPerDay); // total time for the day in ticks
            TimeSpan ts2 = ts; // the time to spread out between the containers throughout the day, by default the full day minus exclusions
            // Exclusion ticks are read for the date in now, passed with its time of day.
            long exclusionTicks = scheduleModel.DayTimeXModel.GetExclusionTicksToday(now); // gets exclusion ticks for the rest of the day
            if (exclusionTicks > 0)
            {
                // Day offsets 1 to 6 are tried in turn, so at most a week ahead is searched for a
                // day that is not fully excluded.
                for (int weekday = 1; exclusionTicks >= TimeSpan.TicksPerDay && weekday < 7; exclusionTicks = scheduleModel.DayTimeXModel.GetNextDayExclusionTicks(weekday++))
                    baseTime = baseTime.AddDays(1);

                // Seven fully blocked days make distribution impossible. The exception ends the
                // caller's pass.
                if (exclusionTicks == TimeSpan.TicksPerDay)
                    throw new Exception(Resources.SCHEDULE_RESCHEDULE_DAILY_EXCLUSION_ERROR);

                if (exclusionTicks > 0)
                    ts2 = ts2.Subtract(new TimeSpan(exclusionTicks));
            }

            // The gap uses the time left after exclusions, while the full day is passed as the
            // total interval.
            ts2 = new TimeSpan(ts2.Ticks / models.Count);
            ReSchedule(roapObject, now, baseTime, scheduleModel, ts2, ts, models, isMidnight);
        }

        /// <summary>
        /// Weekly spread for reports or auto-configs, based at midnight on the Sunday of the
        /// current week, as in the monitor version.
        /// </summary>
        private void DistributeWeekly<S, M>(IExecutableStateDat<S, M> roapObject, DateTime now, ScheduleRangeModel scheduleModel, List<M> models, bool isMidnight) where S : BaseStateDat where M : BaseExecutableModel
        {
            // If Sunday changes to a new week, i.e. if the date given was Sunday, "last week" will change to "this week".
            DateTime baseTime = new DateTime(now.Year, now.Month, now.Day);
            baseTime = baseTime.AddDays(-1 * (int)baseTime.DayOfWeek);

            // The total is seven days in ticks.
            TimeSpan ts = new TimeSpan(6048000000000L); // total time for the week in ticks
            TimeSpan ts2 = ts; // the time to spread out between the containers throughout the week, by default the full week minus exclusions
            long exclusionTicks = scheduleModel.DayTimeXModel.ExclusionTicksNext7Days; // gets exclusion ticks for the next 7 days
            if (exclusionTicks > 0)
            {
                if (exclusionTicks >= 6048000000000)
                    throw new Exception(Resources.SCHEDULE_RESCHEDULE_WEEKLY_EXCLUSION_ERROR);

                if (exclusionTicks > 0)
                    ts2 = ts2.Subtract(new TimeSpan(exclusionTicks));
            }

            // For example, 7 days with 24 hours excluded and 6 items gives 144 / 6 = 24 hours
            // between items.
            ts2 = new TimeSpan(ts2.Ticks / models.Count);
            ReSchedule(roapObject, now, baseTime, scheduleModel, ts2, ts, models, isMidnight);
        }

        /// <summary>
        /// Generic version of the slot assignment. It follows the same anchor, skip, set-or-queue
        /// and pack-after-now steps as the monitor version. Every time written is followed by
        /// OnScheduleUpdated so the owning object sees it.
        /// </summary>
        private void ReSchedule<S, M>(IExecutableStateDat<S, M> roapObject, DateTime now, DateTime baseTime, ScheduleRangeModel scheduleModel, TimeSpan tsInterval, TimeSpan totalInterval, List<M> models, bool isMidnight) where S : BaseStateDat where M : BaseExecutableModel
        {
            // used for testing exclusions
            FixedScheduleModel model = new FixedScheduleModel { FrequencyType = FrequencyTypes.Minute, EveryXMinutes = 1, DayTimeXModel = scheduleModel.DayTimeXModel };

            if (models.Count > 0)
            {
                // The ?? makes this never null. An item that never ran becomes DateTime.MinValue,
                // which cannot satisfy the window test, so baseTime is left alone.
                DateTime? lastExecutedTime = roapObject.GetState(models[0]).LastTimeExecuted ?? new DateTime();
                if (lastExecutedTime < baseTime && lastExecutedTime + totalInterval > baseTime)
                    baseTime = (DateTime) lastExecutedTime;
            }

            // Items whose slot is not after now wait here and receive times packed after now.
            List<M> insertNow = new List<M>();
            foreach (M item in models)
            {
                S state = roapObject.GetState(item);
                DateTime? nextTime = state.NextTimeToExecute;

                DateTime? lastExecutedTime = !item.ExecutionEnabledModel.Restart && state.StartedAt != null ? state.StartedAt : state.LastTimeExecuted;
                // Skip rule: on any pass except midnight, an item that ran within the last gap and
                // is due within one interval keeps its time. Its slot is still used up.
                if (!isMidnight && lastExecutedTime > now - tsInterval && nextTime <= now + totalInterval)
                {
                    if (Logger.Instance.LogDebug)
                        Log(Level.Debug, Resources.SET_NEXT_TIME_TO_EXECUTE_IGNORE,
                            new Dictionary<string, object>
                            {
                                {Resources.OBJECT, item},
                                {Resources.LAST_TIME, lastExecutedTime},
                                {Resources.NEXT_TIME_TITLE, nextTime},
                                {Resources.MESSAGE_ID, "11"}
                            });

                    baseTime = new DateTime(baseTime.Ticks + tsInterval.Ticks);
                    continue;
                }

                // Future slots are shifted past exclusions before being set, and the shifted value
                // becomes the base for the next slot.
                if (baseTime > now)
                {
                    // skip over exclusion days and set the next time to execute accordingly.
                    baseTime = model.UpdateNextTimeForExclusion(baseTime);

                    // A running item that does not restart is timed from its start, adjusted for
                    // exclusions, instead of from the slot.
                    DateTime newBaseTime = !item.ExecutionEnabledModel.Restart && state.StartedAt != null ? model.UpdateNextTimeForExclusion((DateTime)state.StartedAt) : baseTime;

                    // The state is changed first and the owner is told afterwards, so
                    // OnScheduleUpdated sees the new time.
                    state.SetNextTime(newBaseTime);
                    roapObject.OnScheduleUpdated(item, state);

                    if (Logger.Instance.LogDebug)
                        Log(Level.Debug,
                            Resources.SET_NEXT_TIME_TO_EXECUTE,
                            new Dictionary<string, object>
                            {
                                {Resources.OBJECT, item},
                                {Resources.NEXT_TIME_TITLE, newBaseTime},
                                {Resources.MESSAGE_ID, "7"}
                            });
                }
                else
                    insertNow.Add(item);

                // Each item, whatever branch it took, moves the base on by one gap.
                baseTime = new DateTime(baseTime.Ticks + tsInterval.Ticks);
            }

            // Clamping keeps queued items from receiving times already in the past.
            if (baseTime < now)
                baseTime = now;

            // Queued items are timed one gap apart from the clamped base, each shifted past
            // exclusions first.
            foreach (M item in insertNow)
            {
                // skip over exclusion days and set the next time to execute accordingly.
                baseTime = model.UpdateNextTimeForExclusion(baseTime);
                S state = roapObject.GetState(item);

                DateTime newBaseTime = !item.ExecutionEnabledModel.Restart && state.StartedAt != null ? model.UpdateNextTimeForExclusion((DateTime)state.StartedAt) : baseTime;

                state.SetNextTime(newBaseTime);
                roapObject.OnScheduleUpdated(item, state);

                if (Logger.Instance.LogDebug)
                    Log(Level.Debug,
                        Resources.SET_NEXT_TIME_TO_EXECUTE,
                        new Dictionary<string, object>
                        {
                            {Resources.OBJECT, item},
                            {Resources.NEXT_TIME_TITLE, newBaseTime},
                            {Resources.MESSAGE_ID, "8"}
                        });

                baseTime = new DateTime(baseTime.Ticks + tsInterval.Ticks);
            }
        }

        /// <summary>
        /// Calculates the next time to execute from the schedule that applies to the given result state.
        /// </summary>
        /// <param name="schedulesModel">The schedule assignments.</param>
        /// <param name="monitorState">The current result state.</param>
        /// <param name="startTime">The time to calculate from.</param>
        public DateTime? CalculateNextTime(SchedulesModel schedulesModel, ResultState monitorState, DateTime startTime)
        {
            // Error or worse selects the error schedule id.
            uint? scheduleId = null;
            if (monitorState >= ResultState.Error)
                scheduleId = schedulesModel.ErrorScheduleId;

            // A zero error id, or a better state, falls back to the regular schedule. For example,
            // state Error with ErrorScheduleId 0 and ScheduleId 5 uses schedule 5.
            if (scheduleId == null || scheduleId == 0)
                scheduleId = schedulesModel.ScheduleId;

            // With no usable id, or with an id that is not stored, the method returns the current
            // time below.
            if (scheduleId != null && scheduleId > 0)
            {
                ScheduleModel sModel = dat.GetItem(scheduleId);
                if (sModel != null)
                {
                    // The initial value is DateTime.MinValue. A schedule type not listed in the
                    // switch returns that value.
                    DateTime? nextTime = new DateTime();
                    switch (sModel.Type)
                    {
                        case ScheduleTypes.Fixed:
                            nextTime = sModel.FixedModel.CalculateNextTime(startTime);
                            break;
                        case ScheduleTypes.Range:
                            nextTime = sModel.RangeModel.CalculateNextTime(startTime);
                            break;
                        case ScheduleTypes.RealTime:
                            nextTime = sModel.RealTimeModel.CalculateNextTime(startTime);
                            break;
                    }

                    // Range schedules are timed here through their own CalculateNextTime, not
                    // spread across other targets.
                    return nextTime;
                }
            }
            
            // No schedule means the target is treated as due now. This value is not truncated to
            // the minute.
            return DateTime.Now;
        }

        /// <summary>
        /// Sets one host/template pair's next time from the regular schedule only, starting at the
        /// current whole minute. Nothing happens when the template has no stored schedule.
        /// </summary>
        public void ReSchedule(object sender, HostModel h, TemplateModel t)
        {
            ScheduleModel model = Get(t.SchedulesModel.ScheduleId, false);
            if (model != null)
            {
                DateTime baseTime = DateTime.Now;
                baseTime = new DateTime(baseTime.Year, baseTime.Month, baseTime.Day, baseTime.Hour, baseTime.Minute, 0);

                MonitorsObject.Instance.GetState(h, t);
                DateTime? nextTime = null;
                // Any type not handled by the switch leaves nextTime null without calling
                // SetNextTime. The log below then records null.
                switch (model.Type)
                {
                    case ScheduleTypes.Fixed:
                        nextTime = model.FixedModel.CalculateNextTime(baseTime);
                        MonitorsObject.Instance.SetNextTime(h, t, nextTime);
                        break;
                    case ScheduleTypes.RealTime:
                        nextTime = model.RealTimeModel.GetFixedScheduleModel().CalculateNextTime(baseTime);
                        MonitorsObject.Instance.SetNextTime(h, t, nextTime);
                        break;
                    case ScheduleTypes.Range:
                        // A range is timed for this single pair as a fixed schedule with the same
                        // frequency and exclusion window. No spreading across other targets takes
                        // place.
                        FixedScheduleModel fixedModel = new FixedScheduleModel {FrequencyType = model.RangeModel.FrequencyType, DayTimeXModel = model.RangeModel.DayTimeXModel};

                        // Only minute and hourly ranges carry an interval to copy. Daily and
                        // weekly ranges pass just the frequency type.
                        switch (model.RangeModel.FrequencyType)
                        {
                            case FrequencyTypes.Minute:
                                fixedModel.EveryXMinutes = model.RangeModel.EveryXMinutes;
                                break;
                            case FrequencyTypes.Hourly:
                                fixedModel.EveryXHours = model.RangeModel.EveryXHours;
                                break;
                        }

                        nextTime = fixedModel.CalculateNextTime(baseTime);
                        MonitorsObject.Instance.SetNextTime(h, t, nextTime);
                        break;
                }

                // This log call is not gated on the debug setting, unlike the other debug logs in
                // this class.
                Log(sender, Level.Debug, Resources.SET_NEXT_TIME_TO_EXECUTE,
                    new Dictionary<string, object>
                    {
                        { Resources.HOST, h },
                        { Resources.TEMPLATE, t },
                        { Resources.NEXT_TIME_TITLE, nextTime }
                    });
            }
        }
    }
}
