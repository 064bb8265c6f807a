/*
 * Copies an SnmpTrapEntry's trap OID, variable OID, type, value and index into an Elasticsearch
 * document after the base constructor has run.
 */
using FluentFTP;
using Nest;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;

namespace ServerManagerService
{
    public class ElasticSearchSnmpTrapEntryDoc : BaseElasticSearchEntryDoc, ISnmpTrapEntry
    {
        public int Index { get; set; }
        public string TrapOid { get; set; }
        public string Oid { get; set; }
        public int DataType { get; set; }
        public string Value { get; set; }

        public ElasticSearchSnmpTrapEntryDoc () { }  

        public ElasticSearchSnmpTrapEntryDoc(SnmpTrapEntry e) : base(e)
        {
            TrapOid= e.TrapOid;
            Oid = e.Oid;
            // The DataType property is an int, so the enum is stored as its numeric value, not its
            // name.
            DataType = (int)e.DataType;
            Value = e.Value;
            Index = e.Index;
      }
    }
}
