/*
 * Offers generic create, read, update and delete plus group assignment over the store held in
 * `dat`, with the public operations marked [ObjectInterface]. Every write goes through a SetItem
 * helper, which stores the model, writes an audit entry, raises the created or updated event and
 * then writes an info log line. Each event reaches local handlers first and then remote
 * subscribers through FireEventSubscriptions by event name. Delete and Clear raise ItemDeleted for
 * each removed id. Group names and ids are resolved through GroupsObject.Instance, and lookups by
 * id or name log at verbose level and throw KeyNotFoundException when nothing matches, unless the
 * caller turns that off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;

namespace ServerManagerService
{

    /// <summary>
    /// Provides common object functionality.
    /// </summary>
    public abstract class BaseNameDatObject<M, D> : ObjectImplementationBase, ICrudObject<M>
        where M : BaseGroupAssignmentModel
        where D : BasePkNameModelDat<M>
    {
        /// <summary>
        /// The store that every read and write goes through; it is set once in the constructor and
        /// can't be replaced from outside.
        /// </summary>
        public D dat { get; private set; }

        protected BaseNameDatObject(string id, string name, string desc, D dat) : base(id, name, desc)
        {
            this.dat = dat;
        }

        #region Object

        [ObjectInterface]
        public void Clear(object sender)
        {
            Log(sender, Level.Verbose, Resources.CLEAR);
            // The items are read before dat.Clear so their ids can still be reported afterwards;
            // the loop relies on this array still holding them once the store is emptied.
            var models = dat.Items;
            dat.Clear();
            foreach (var model in models)
            {
                // Cleared items only raise the deleted event; unlike Delete, no audit or info log
                // entry is written for them.
                ItemDeleted(model.Id);
            }
        }

        [ObjectInterface]
        public virtual M Create(object s, M m)
        {
            // Whether this is logged as a create or an update depends on m.IsNew, not on which
            // method was called; the same instance passed in is returned.
            SetItem(s, m, true);
            return m;
        }

        [ObjectInterface]
        public virtual M[] Read(object sender)
        {
            return dat.Items;
        }

        [ObjectInterface]
        public virtual uint Update(object s, M m)
        {
            // Takes the same path as Create and returns the stored model's Id.
            return SetItem(s, m, true);
        }

        [ObjectInterface]
        public virtual void Delete(object sender, uint id)
        {
            var model = dat.DeleteItem(id, true);
            // A null result means no item matched, and then nothing is logged and no event is
            // raised.
            if (model != null)
            {
                Log(sender, EventLogEntryType.SuccessAudit, AuditIds.Deleted, Resources.OBJECT_DELETED,
                    new Dictionary<string, object>
                    {
                        { Resources.NAME, model.Name }
                    });
                ItemDeleted(id);
                var message = Resources.OBJECT_DELETED.AppendKvp(Resources.NAME, model.Name);
                // When the caller is an AutoConfigService, the info line is written through its
                // own Log rather than this object's.
                var autoConfigService = sender as AutoConfigService;
                if (autoConfigService != null)
                    autoConfigService.Log(sender, Level.Info, message);
                else
                    Log(sender, Level.Info, message);
            }
        }

        [ObjectInterface]
        public void AssignToGroup(object sender, uint id, uint groupId, bool link)
        {
            // Get throws KeyNotFoundException for an unknown id, so no change is made in that
            // case.
            var model = Get(id);
            var groupModel = GroupsObject.Instance.Get(groupId);
            // Works on a new M built from the stored model, which needs M to have a public
            // constructor taking that model; otherwise Activator throws.
            var linkModel = (M)Activator.CreateInstance(typeof(M), model);
            // With link false the group replaces all earlier assignments; with link true it is
            // added to them. For example, with groups {3}, assigning 5 gives {5} or {3, 5}.
            if (!link)
                linkModel.GroupAssignmentsModel.Clear();
            linkModel.GroupAssignmentsModel.AddId(groupModel.Id);
            SetItem(sender, linkModel, AuditIds.Assigned, Resources.OBJECT_ASSIGNED_TO_GROUP,
                new Dictionary<string, object>
                {
                    { Resources.GROUP, !string.IsNullOrEmpty(groupModel.Name) ? groupModel.Name : "Root" },
                    { Resources.MEMBER_OF, GroupsObject.Instance.GetNames(linkModel.GroupAssignmentsModel) }
                });
        }

        [ObjectInterface]
        public void UnassignFromGroup(object sender, uint id, uint groupId)
        {
            var model = Get(id);
            var groupModel = GroupsObject.Instance.Get(groupId);
            // Unlike AssignToGroup, this changes the model returned by Get directly. It saves and
            // logs only when the group was actually removed, so unassigning a group the item isn't
            // in does nothing.
            if (model.GroupAssignmentsModel.RemoveId(groupId))
            {
                SetItem(sender, model, AuditIds.UnAssigned, Resources.OBJECT_UNASSIGNED_FROM_GROUP,
                    new Dictionary<string, object>
                    {
                        { Resources.GROUP, !string.IsNullOrEmpty(groupModel.Name) ? groupModel.Name : "Root" },
                        { Resources.MEMBER_OF, GroupsObject.Instance.GetNames(model.GroupAssignmentsModel) }
                    });
            }
        }

        #region Events

        #region ItemCreated

        [ObjectInterface]
        public event ItemCreatedEventDelegate ItemCreatedEvent;

        protected void ItemCreated(M model)
        {
            ItemCreatedEvent?.Invoke(model);
            // The string must match the event's name for remote subscribers to receive it.
            FireEventSubscriptions("ItemCreatedEvent", new object[] { model }, null, false);
        }

        #endregion ItemCreated

        #region ItemUpdated

        [ObjectInterface]
        public event ItemUpdatedEventDelegate ItemUpdatedEvent;

        protected void ItemUpdated(BaseModel model)
        {
            ItemUpdatedEvent?.Invoke(model);
            FireEventSubscriptions("ItemUpdatedEvent", new object[] { model }, null, false);
        }

        #endregion ItemUpdated

        #region ItemDeleted

        [ObjectInterface]
        public event ItemDeletedEventDelegate ItemDeletedEvent;

        /// <summary>
        /// This is public, unlike the created and updated raisers, so callers outside this class
        /// can report a deletion too.
        /// </summary>
        public void ItemDeleted(uint id)
        {
            ItemDeletedEvent?.Invoke(id);
            FireEventSubscriptions("ItemDeletedEvent", new object[] { id }, null, false);
        }

        #endregion ItemDeleted

        #endregion Events

        #endregion Object

        #region Getters

        public virtual M Get(uint? id, bool throwException = true)
        {
            // With throwException false a missing id returns null after the verbose log entry.
            var model = dat.GetItem(id);
            if (model is null)
            {
                Log(Level.Verbose, Resources.ERROR_OBJECT_NOT_FOUND, Resources.ID, id);
                if (throwException)
                    throw new KeyNotFoundException();
            }

            return model;
        }

        public M Get(object sender, string name)
        {
            // Returns whatever dat.GetItem gives, with no logging and no exception when the name
            // is missing.
            return dat.GetItem(name);
        }

        public M Get(string name, bool throwException = true)
        {
            var model = dat.GetItem(name);
            if (model is null)
            {
                Log(Level.Verbose, Resources.ERROR_OBJECT_NOT_FOUND + "  " + Resources.NAME + ": " + name);
                if (throwException)
                    throw new KeyNotFoundException();
            }

            return model;
        }

        #endregion

        public string GetNames(FkIdsModel fkIdsModel)
        {
            // Names are joined with ", " in the order dat.GetItems returns them; for example, "A"
            // and "B" give "A, B". If no id matches, the result is an empty string.
            var models = dat.GetItems(fkIdsModel.Ids);
            var names = new List<string>();
            foreach (var model in models)
            {
                names.Add(model.Name);
            }
            return string.Join(", ", names);
        }

        #region Helpers

        protected uint SetItem(object sender, M m, bool save)
        {
            // IsNew is read before dat.SetItem so the created or updated choice reflects the model
            // as it was received.
            var isNew = m.IsNew;
            dat.SetItem(m, save);
            OnSetItem(sender, isNew, m);
            return m.Id;
        }

        protected void OnSetItem(object sender, bool isNew, M m)
        {
            var typeName = m.GetType().Name;
            // Drops a trailing "Model" (5 characters) for the audit type, so "HostModel" becomes
            // "Host".
            if (typeName.EndsWith("Model"))
                typeName = typeName.Substring(0, typeName.Length - 5);
            var kvps = new Dictionary<string, object>
            {
                { Resources.NAME, m.Name },
                { Resources.TYPE, typeName }
            };
            if (m is BaseGroupAssignmentModel linkableModel)
                kvps.TryAdd(Resources.MEMBER_OF, GroupsObject.Instance.GetNames(linkableModel.GroupAssignmentsModel));
            // The order is the same for both branches: audit entry, then event, then info log.
            if (isNew)
            {
                Log(sender, EventLogEntryType.SuccessAudit, AuditIds.Created, Resources.OBJECT_CREATED, kvps);
                ItemCreated(m);
                Log(sender, Level.Info, Resources.OBJECT_CREATED.AppendKvp(Resources.NAME, m.Name));
            }
            else
            {
                Log(sender, EventLogEntryType.SuccessAudit, AuditIds.Updated, Resources.OBJECT_UPDATED, kvps);
                ItemUpdated(m);
                Log(sender, Level.Info, Resources.OBJECT_UPDATED.AppendKvp(Resources.NAME, m.Name));
            }
        }

        /// <summary>
        /// Always saves and always raises ItemUpdated, never ItemCreated, whatever IsNew says. The
        /// audit data puts the name first and then the caller's pairs, and the info line carries
        /// all of them.
        /// </summary>
        protected void SetItem(object sender, M m, int auditId, string message, Dictionary<string, object> kvps)
        {
            dat.SetItem(m, true);
            var auditKvps = new Dictionary<string, object>
            {
                { Resources.NAME, m.Name }
            };
            auditKvps.AppendKvps(kvps);
            Log(sender, EventLogEntryType.SuccessAudit, auditId, message, auditKvps);
            ItemUpdated(m);
            Log(sender, Level.Info, message.AppendKvps(auditKvps));
        }
        #endregion
    }
}
