using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The envelope every result travels in: it holds the result model of whatever kind (written
    /// with its type name) and passes its common fields through.
    /// </summary>
    [Serializable]
    public class SResultModel : BaseModel
    {
        public BaseResultModel ResultModel { get; set; }

        private ResultTypes type;

        /// <summary>
        /// The kind of result the envelope stands for (a monitor state's tag). Set on an empty
        /// envelope (no result, or the plain one a new envelope holds), it gives it a new result
        /// model of that kind, where the kind has one.
        /// </summary>
        public ResultTypes Type
        {
            get { return type; }
            set
            {
                type = value;
                if ((ResultModel == null || ResultModel.GetType() == typeof(ResultModel)) && value != ResultTypes.None)
                {
                    try
                    {
                        ResultModel = Create(value);
                    }
                    catch (NotSupportedException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// An envelope with a plain result (no state yet), as a new monitor state starts with.
        /// </summary>
        public SResultModel()
        {
            ResultModel = new ResultModel();
        }

        /// <summary>
        /// An envelope with a new, empty result model of that kind.
        /// </summary>
        public SResultModel(ResultTypes resultType)
        {
            Type = resultType;
            ResultModel = Create(resultType);
        }

        public SResultModel(BaseResultModel resultModel)
        {
            ResultModel = resultModel;
        }

        /// <summary>
        /// A copy of another envelope, with a copy of its result model: what is done to one later
        /// leaves the other as it was (a monitor state's triggered results keep theirs).
        /// </summary>
        public SResultModel(SResultModel srm)
        {
            ResultModel = srm?.ResultModel?.Clone<BaseResultModel>();
            Type = srm?.Type ?? ResultTypes.None;
        }

        public SResultModel(BinaryReader br) : base(br)
        {
        }

        public ResultState State
        {
            get { return ResultModel?.EffectiveState ?? ResultState.Unknown; }
            set { if (ResultModel != null) ResultModel.State = value; }
        }

        /// <summary>The message of the result's trigger, for a result that has one.</summary>
        public string TriggerMessage
        {
            get { return (ResultModel as BaseItemResultModel)?.TriggerMessage; }
            set { if (ResultModel is BaseItemResultModel itemResultModel) itemResultModel.TriggerMessage = value; }
        }

        public string Message
        {
            get { return ResultModel?.Message; }
            set { if (ResultModel != null) ResultModel.Message = value; }
        }

        public Exception Exception
        {
            get { return ResultModel?.Exception; }
            set { if (ResultModel != null) ResultModel.Exception = value; }
        }

        public DateTime StartTime
        {
            get { return ResultModel?.StartTime ?? default(DateTime); }
            set { if (ResultModel != null) ResultModel.StartTime = value; }
        }

        public DateTime? EndTime
        {
            get { return ResultModel?.EndTime; }
            set { if (ResultModel != null) ResultModel.EndTime = value; }
        }

        public string DisplayMessage => ResultModel?.DisplayMessage;

        /// <summary>How long the run took (zero while it has not ended).</summary>
        public TimeSpan Duration => EndTime.HasValue && StartTime != default(DateTime) ? EndTime.Value - StartTime : TimeSpan.Zero;

        /// <summary>The item the result is about, for a result of one item of a collection.</summary>
        public string Key => (ResultModel as IKeyedResultModel)?.Key;

        private bool noContent;

        /// <summary>
        /// True when the envelope holds no result, or the run had nothing to deliver (a report
        /// dropped because it was empty); not written out.
        /// </summary>
        public bool IsNoContent
        {
            get { return noContent || ResultModel == null; }
            set { noContent = value; }
        }

        /// <summary>
        /// The columns of a history table: the time, the item (when the executable's results are
        /// a collection, headed by its collectionKey), the state, the duration and the message.
        /// </summary>
        public static List<ColumnModel> ColumnModels(string collectionKey = null)
        {
            var columns = new List<ColumnModel>
            {
                new ColumnModel("START_TIME", DataTableDataTypes.DateTime, true) { Name = Resources.TIME },
                new ColumnModel("STATE", DataTableDataTypes.String, true) { Name = Resources.STATE },
                new ColumnModel("DURATION", DataTableDataTypes.TimeSpan, true) { Name = Resources.DURATION },
                new ColumnModel("DISPLAY_MESSAGE", DataTableDataTypes.String, true) { Name = Resources.MESSAGE },
            };
            if (!string.IsNullOrEmpty(collectionKey))
            {
                columns.Insert(1, new ColumnModel("KEY", DataTableDataTypes.String, true) { Name = collectionKey });
            }
            return columns;
        }

        /// <summary>
        /// The result model class of a result type, as its ResultModel attribute names it.
        /// </summary>
        public static BaseResultModel Create(ResultTypes resultType)
        {
            // Aliases share a value with the member that carries the attribute, and ToString may
            // name either, so the attribute is looked for on every field of that value.
            var kind = resultType & ~ResultTypesExtensions.ALERT_FLAGS;
            var attribute = typeof(ResultTypes).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => (ResultTypes)f.GetValue(null) == kind)
                .Select(f => f.GetCustomAttribute<ResultModelAttribute>())
                .FirstOrDefault(a => a != null);
            if (attribute == null)
            {
                throw new NotSupportedException($"No result model for result type {resultType}.");
            }
            return (BaseResultModel)Activator.CreateInstance(attribute.Type);
        }

        /// <summary>
        /// The list result the envelope holds; an envelope of another kind of result throws
        /// InvalidCastException.
        /// </summary>
        public static explicit operator BaseListCollectionResultModel(SResultModel srm)
        {
            return (BaseListCollectionResultModel)srm.ResultModel;
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            ResultModel = (BaseResultModel)br.ReadNullableSerializable();
            type = (ResultTypes)br.ReadUInt16();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(ResultModel);
            bw.Write((ushort)Type);
        }

        /// <summary>Writes the result as one entry of a history file (read back with new SResultModel(br)).</summary>
        public void SerializeOutToHistory(BinaryWriter bw)
        {
            SerializeOut(bw);
        }

        public override string ToString()
        {
            return ResultModel?.ToString() ?? string.Empty;
        }
    }
}
