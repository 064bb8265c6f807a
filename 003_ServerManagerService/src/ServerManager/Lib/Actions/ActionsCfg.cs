using System;
using System.IO;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Actions
{
    /// <summary>
    /// The actions a template or report fires, with the rules that limit how often: version byte,
    /// the action ids, then the rules.
    /// </summary>
    public class ActionsCfg : BaseCfg
    {
        private const byte VERSION_1 = 1;

        public FkIdsCfg ActionIdsCfg;
        public ActionRulesCfg ActionRulesCfg;

        public ActionsCfg(BinaryReader br)
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("ActionsCfg: Invalid version");

            ActionIdsCfg = new FkIdsCfg(br);
            ActionRulesCfg = new ActionRulesCfg(br);
        }
    }
}
