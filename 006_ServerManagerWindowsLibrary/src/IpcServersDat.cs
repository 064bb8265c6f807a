/*
 * Keeps IPC server models in IpcServers.dat under the per-user data folder. On top of the generic
 * id store it enforces unique names. It can also watch the file so that outside changes are
 * reloaded: Watch hooks a FileSystemWatcher whose Changed and Created events reload under
 * synchObject and then raise the caller's handler.
 */
using ServerManagerLibrary;
using System;
using System.IO;
using System.Linq;

namespace ServerManagerWindowsLibrary
{
    public class IpcServersDat : BaseIdDat<IpcServerModel>
    {
        const byte VERSION_0 = 0;

        protected override DatFileTypes FileType
        {
            get { return DatFileTypes.IPCSRVR; }
        }

        protected override byte Version
        {
            get { return VERSION_0; }
        }

        public IpcServersDat()
            : base("IpcServers.dat", false)
        {
        }

        public override void SetItem(IpcServerModel model, bool save)
        {
            lock (synchObject)
            {
                if (items.ContainsKey(model.Id) == false)
                {
                    if (items.Count == int.MaxValue)
                    {
                        throw new Exception(Resources.ERROR_MAX_NUMBER);
                    }

                    // Names are compared with case-sensitive ordinal equality against every stored
                    // model, before any id is assigned.
                    if (items.Select(i => i.Value).Where(i => i.Name == model.Name).Count() > 0)
                    {
                        throw new Exception(Resources.ERROR_NAME_IN_USE);
                    }

                    // Unlike the base class, a new model always gets a fresh id, even if it
                    // arrived with a nonzero one.
                    model.Id = GetNextId();

                    while (items.ContainsKey(model.Id))
                    {
                        model.Id = GetNextId();
                    }

                    items.Add(model.Id, model);
                    isDirty = true;
                }
                else
                {
                    // An update may keep its own name but may not take one used by a different id.
                    if (items.Select(i => i.Value).Where(i => i.Id != model.Id && i.Name == model.Name).Count() > 0)
                    {
                        throw new Exception(Resources.ERROR_NAME_IN_USE);
                    }

                    items[model.Id].Copy(model);
                    isDirty = true;
                }

                if (save)
                {
                    Save();
                }
            }
        }

        DateTime fileLastModified;
        EventHandler onFileChanged;
        FileSystemWatcher watcher;

        public void Watch(EventHandler onFileChanged)
        {
            this.onFileChanged += onFileChanged;

            var fi = new FileInfo(this.FileName);

            // Watches only this one file in its directory. The watcher raises its events on a
            // thread-pool thread, so onFileChanged runs there.
            watcher = new FileSystemWatcher
            {
                Path = fi.Directory.FullName,
                Filter = fi.Name
            };

            watcher.Changed += OnChanged;
            watcher.Created += OnCreated;

            watcher.EnableRaisingEvents = true;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            var fi = new FileInfo(this.FileName);

            // Comparing write times drops repeated notifications for one write. fileLastModified
            // starts at its default, so the first event always reloads. Saves by this same
            // instance also change the time and trigger a reload.
            if (fi.LastWriteTime != fileLastModified)
            {
                fileLastModified = fi.LastWriteTime;
                lock (synchObject)
                {
                    Load();
                }
                onFileChanged?.Invoke(this, null);
            }
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            var fi = new FileInfo(this.FileName);

            if (fi.LastWriteTime != fileLastModified)
            {
                fileLastModified = fi.LastWriteTime;
                lock (synchObject)
                {
                    Load();
                }
                onFileChanged?.Invoke(this, null);
            }
        }
    }
}
