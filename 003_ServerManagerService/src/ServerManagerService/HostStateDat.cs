/*
 * Saves and loads a host's inventory state in a per-host file, writing a version byte and a
 * presence flag after the base state and reading them back in the same order.
 */
using ServerManagerLibrary;
using System;
using System.IO;

namespace ServerManagerService
{
    public class HostStateDat : BaseStateDat
    {
        const byte VERSION_0 = 0;
        public HostModel HostModel { get; protected set; }

        public HostInventoryModel Model { get; set; }

        private static string GetStateFileName(uint hostId)        
        {
            
            // Example: host id 42 gives State\Hosts\Host-42.state.
            return String.Format("State\\Hosts\\Host-{0}.state",hostId);
        }

        public HostStateDat(HostModel hostModel) : base(GetStateFileName(hostModel.Id))
        {
            HostModel = hostModel;
        }

        protected override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);

            int v = br.ReadByte();
            // Any version other than 0 is rejected.
            if (v > VERSION_0 || v<VERSION_0) {
                throw new VersionException(this, v); ;
            }

            //if we have one ...
            if (br.ReadBoolean()) {
                Model = new HostInventoryModel(br);
            }
        }

        protected override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);

            bw.Write(VERSION_0);

            //if we have one ...
            if (Model != null)
            {
                bw.Write(true);
                Model.SerializeOut(bw);
            }
            else { 
                bw.Write(false);
            }


        }

        public void Save(HostInventoryModel model)
        {
            // Model must already be set, since the values are copied into it before marking dirty
            // and saving.
            Model.Copy(model);
            isDirty = true;
            Save();
        }

    }
}
