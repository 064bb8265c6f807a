/*
 * Reads one leaf criterion of a log filter. After the shared node fields it reads a criteria type
 * byte, an operand string, and the match-case and regex flags, then a payload whose shape depends
 * on the type. Only the field that matches the payload is set; the others keep their null or zero
 * defaults.
 */
using ServerManager.Lib.Filters.Complex;
using BaseCriteria = ServerManager.Lib.Filters.Complex.BaseCriteria;
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;

namespace ServerManager.Lib.Logs.Filters
{
    public class Criteria : BaseCriteria
    {
        CriteriaType criteriaType;
        string operand;
        string value;
        int iValue;
        List<Byte> btValues;
        bool matchCase;
        bool useRegEx;
        byte column;

        public bool IsNew;

        public Criteria(BaseCriteriaGroup parent, BinaryReader br) : base(parent, br)
        {
            criteriaType = (CriteriaType)br.ReadByte();
            operand = br.ReadString();
            matchCase = br.ReadBoolean();
            useRegEx = br.ReadBoolean();

            // Facility, Status and Severity read an Int32 into IntValue. FileContent and Payload
            // read a byte count and that many bytes. ColumnData and ColumnDataSize read a column
            // byte and a string, and every other type reads a single string into Value.
            switch (criteriaType)
            {
                case CriteriaType.Facility:
                    iValue = br.ReadInt32();
                    break;
                case CriteriaType.FileContent:
                case CriteriaType.Payload:
                    // The count is one byte, so at most 255 bytes are stored; ReadBytes can return
                    // fewer bytes at the end of the stream.
                    byte btCount = br.ReadByte();
                    btValues = new List<byte>();
                    btValues.AddRange(br.ReadBytes(btCount));
                    break;
                case CriteriaType.Status:
                    iValue = br.ReadInt32();
                    break;
                case CriteriaType.Severity:
                    iValue = br.ReadInt32();
                    break;
                case CriteriaType.ColumnData:
                case CriteriaType.ColumnDataSize:
                    column = br.ReadByte();
                    value = br.ReadString();
                    break;
                // ByteValues stays null for every type except FileContent and Payload.
                default:
                    value = br.ReadString();
                    break;
            }
        }

        public CriteriaType CriteriaType
        {
            get
            {
                return criteriaType;
            }
        }
        public string Operand
        {
            get
            {
                return operand;
            }
        }
        public string Value
        {
            get
            {
                return value;
            }
        }
        public int IntValue
        {
            get
            {
                return iValue;
            }
        }
        public List<byte> ByteValues
        {
            get
            {
                return btValues;
            }
        }
        public byte Column
        {
            get
            {
                return column;
            }
        }
        public bool MatchCase
        {
            get
            {
                return matchCase;
            }
        }
        public bool UseRegEx
        {
            get
            {
                return useRegEx;
            }
        }
    }
}
