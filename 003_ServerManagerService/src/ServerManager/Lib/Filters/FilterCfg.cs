/*
 * Reads one filter definition. The base class handles the group-assignment fields, then this
 * constructor reads a version byte and a filter type byte. FilterFactory maps that type to the
 * matching settings class, which reads the rest of the record, and FilterCfg exposes the resulting
 * object and its type.
 */
using ServerManager.Lib.Groups;
using System;
using System.IO;

namespace ServerManager.Lib.Filters
{
    public class FilterCfg : BaseGroupAssignmentCfg
    {
        BaseFilterCfg baseCfg;

        const byte VERSION_1 = 1;

        public FilterCfg(BinaryReader br) : base(br)
        {
            // Only version 1 is accepted; version 0 or anything above 1 throws before the type
            // byte is read.
            byte version = br.ReadByte();

            if (version > VERSION_1 || version == 0)
                throw new Exception("FilterCfg: Invalid version");

            FilterTypes type = (FilterTypes)br.ReadByte();

            // Type forwards to this object, and the constructor either sets it or throws.
            baseCfg = FilterFactory.CreateCfg(type, br);
        }

        public FilterTypes Type
        {
            get
            {
                return baseCfg.Type;
            }
        }
        public BaseFilterCfg BaseCfg
        {
            get
            {
                return baseCfg;
            }
        }
    }

    public static class FilterFactory
    {
        /// <summary>
        /// Maps each supported FilterTypes value to a class whose constructor reads its own record
        /// from br. The three complex log filters share one class name in different namespaces, and
        /// CSV maps to the text log TableFilterCfg.
        /// </summary>
        public static BaseFilterCfg CreateCfg(FilterTypes type, BinaryReader br)
        {
            switch(type)
            {
                case FilterTypes.ActiveDirectory:
                    return new DirectoryServices.Filters.DirectoryServiceFilterCfg(br);
                case FilterTypes.EventLogComplex:
                    return new Logs.EventLogs.Filters.ComplexFilterCfg(br);
                case FilterTypes.Syslog:
                    return new Logs.Syslogs.Filters.ComplexFilterCfg(br);
                case FilterTypes.TextLog:
                    return new Logs.TextLogs.Filters.ComplexFilterCfg(br);
                case FilterTypes.EventLogSimple:
                    return new Logs.EventLogs.Filters.SimpleFilterCfg(br);
                case FilterTypes.EventLogAccountManagementUserAccount:
                    return new Logs.EventLogs.Filters.AccountManagementFilterCfg(br);
                case FilterTypes.EventLogAccountManagementSecurityGroup:
                    return new Logs.EventLogs.Filters.AccountManagement.SecurityGroup.AccountManagementSecurityGroupFilterCfg(br);
                case FilterTypes.EventLogFailedLogon:
                    return new Logs.EventLogs.Filters.FailedLogonFilterCfg(br);
                case FilterTypes.EventLogSuccessLogon:
                    return new Logs.EventLogs.Filters.SuccessLogonFilterCfg(br);
                case FilterTypes.CSV:
                    return new Logs.TextLogs.Filters.TableFilterCfg(br);

                // An unmapped type throws NotImplementedException after the version and type bytes
                // have already been consumed.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
