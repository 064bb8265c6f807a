using System;
using System.Collections.ObjectModel;
using Microsoft.Win32;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The registry value a registry monitor watches (SelectRegistryValueWindow): a key under HKEY_LOCAL_MACHINE of the
    /// host, read from the host's registry (remote registry for another host), and one of its values.
    /// </summary>
    public class SelectRegistryValueViewModel : BaseViewModel
    {
        private string key;

        public SelectRegistryValueViewModel(HostModel hostModel, RegistryMonitorModel model)
        {
            HostModel = hostModel;
            Model = model;
            key = model.Key;
            ValueName = model.ValueName;
        }

        public HostModel HostModel { get; }

        public RegistryMonitorModel Model { get; }

        /// <summary>The key's path under HKEY_LOCAL_MACHINE; its values are read again when it changes.</summary>
        public string Key
        {
            get => key;
            set
            {
                key = value;
                NotifyPropertyChanged();
                LoadValueNames();
            }
        }

        public string ValueName { get; set; }

        /// <summary>The names of the key's values.</summary>
        public ObservableCollection<string> ValueNames { get; } = new ObservableCollection<string>();

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            LoadValueNames();
        }

        private RegistryKey OpenKey()
        {
            var host = HostModel?.Name;
            var hklm = string.IsNullOrEmpty(host) || XPlatformShared.NetworkUtil.IsHostNameOrIpLocal(host)
                ? Registry.LocalMachine : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, host);
            return hklm.OpenSubKey(Key ?? string.Empty);
        }

        private void LoadValueNames()
        {
            ValueNames.Clear();
            using (var registryKey = OpenKey())
            {
                foreach (var name in registryKey?.GetValueNames() ?? new string[0])
                    ValueNames.Add(name);
            }
        }

        /// <summary>Takes the key and value into the monitor's model; throws when the key is not on the host.</summary>
        public void UpdateKey()
        {
            using (var registryKey = OpenKey())
            {
                if (registryKey == null)
                    throw new ArgumentException(Resources.VALIDATION_ERRORS.AppendKvp(Resources.KEY, Key));
            }
            Model.Key = Key;
            Model.ValueName = ValueName;
            Model.IsDirty = true;
        }
    }
}
