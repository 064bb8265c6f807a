/*
 * Reads one action record from a BinaryReader in strict order: the base constructor consumes the
 * group-assignment part first, then this class reads its version and kind bytes, and ActionFactory
 * hands the rest to the reader for that kind. Because each part reads straight from the stream, a
 * wrong length in any part shifts every later field.
 */
using System;
using System.IO;
using ServerManager.Lib.Groups;

namespace ServerManager.Lib.Actions
{
    /// <summary>
    /// One action from actions.dat: the group-assignment record, then its own version byte, the
    /// action kind byte and the settings of that kind.
    /// </summary>
    public class ActionCfg : BaseGroupAssignmentCfg
    {
        private const byte VERSION_1 = 1;

        private BaseActionCfg baseCfg;

        public ActionCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            // Only version 1 is accepted; a byte of 0 or 2 throws before anything else is read.
            if ((version > VERSION_1) || (version == 0)) throw new Exception("ActionCfg: Invalid version");

            // The cast is not checked, so any byte becomes an ActionTypes value; kinds with no
            // case stop at the factory's default.
            ActionTypes type = (ActionTypes)br.ReadByte();
            baseCfg = ActionFactory.CreateCfg(type, br);
        }

        /// <summary>
        /// The kind comes from the parsed settings, which always match the byte the factory
        /// dispatched on.
        /// </summary>
        public ActionTypes Type
        {
            get { return baseCfg.Type; }
        }

        public BaseActionCfg BaseCfg
        {
            get { return baseCfg; }
        }
    }

    public static class ActionFactory
    {
        /// <summary>
        /// Each constructor reads from the reader's current position, so br must sit right after
        /// the kind byte.
        /// </summary>
        public static BaseActionCfg CreateCfg(ActionTypes type, BinaryReader br)
        {
            switch (type)
            {
                case ActionTypes.Email:
                    return new Email.EmailCfg(br);
                case ActionTypes.EventLog:
                    return new EventLogEntry.EventLogEntryCfg(br);
                case ActionTypes.File:
                    return new File.FileCfg(br);
                case ActionTypes.MessageBox:
                    return new MessageBox.MessageBoxCfg(br);
                case ActionTypes.SMS:
                    return new Sms.SmsCfg(br);
                case ActionTypes.SnmpTrap:
                    return new SnmpTrap.SnmpTrapCfg(br);
                case ActionTypes.Sound:
                    return new Sound.SoundCfg(br);
                case ActionTypes.ManageProcess:
                    return new ManageProcess.ManageProcessCfg(br);
                case ActionTypes.ManageService:
                    return new ManageService.ManageServiceCfg(br);
                case ActionTypes.Syslog:
                    return new Syslog.SyslogCfg(br);
                case ActionTypes.Database:
                    return new Database.DatabaseCfg(br);

                // An unknown kind stops the read, because its length is not known.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
