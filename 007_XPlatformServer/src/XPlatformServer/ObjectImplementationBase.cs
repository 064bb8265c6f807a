using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;

namespace XPlatformServer
{
    /// <summary>
    /// Base of every object the server hosts. The members marked [ObjectInterface] (methods, properties as
    /// variables, events) make the object's interface, which clients list and call through the remote object
    /// access protocol. A remote method's first parameter, when it is an object named sender, receives the
    /// caller's Sender. Clients subscribe to events; the object sends them with FireEventSubscriptions.
    /// </summary>
    public abstract class ObjectImplementationBase : ISenderLogger
    {
        #region Members

        public string Id { get; private set; }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public Logger Logger { get; private set; }

        /// <summary>The configuration the server created this object from; its permissions guard remote access.</summary>
        public ObjectConfiguration Configuration { get; internal set; }

        /// <summary>Set by Close; the object's threads end when they see it.</summary>
        protected bool signalClose;

        /// <summary>Cancelled by Close.</summary>
        protected CancellationTokenSource cts = new CancellationTokenSource();

        private readonly Dictionary<uint, EventSubscription> subscriptions = new Dictionary<uint, EventSubscription>();

        private static int lastSubscriptionId;

        private ObjectInterface objectInterface;

        private Dictionary<string, MethodInfo> methodInfos;

        #endregion

        #region Constructor

        protected ObjectImplementationBase(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        #endregion

        #region Life cycle

        /// <summary>Called once when the server starts, before any client connects.</summary>
        public virtual void Initialize(Logger logger)
        {
            Logger = logger;
        }

        /// <summary>Called once every configured object is initialized.</summary>
        public virtual void PostInitialize()
        {
        }

        public virtual void Close()
        {
            signalClose = true;
            cts.Cancel();
        }

        #endregion

        #region Logging

        public void Log(Level level, string message)
        {
            Logger?.Log(level, $"{Name} - {message}");
        }

        /// <summary>Logs with the caller's user and address when the sender is a remote caller.</summary>
        public void Log(object sender, Level level, string message, Dictionary<string, object> kvps = null)
        {
            if (sender is Sender remote)
            {
                message = $"{message}  User: {remote.Session.UserName}  IP: {remote.Session.Address}";
            }
            Log(level, message.AppendKvps(kvps));
        }

        /// <summary>
        /// An error that ended an action, by its message.
        /// </summary>
        public void Log(Exception ex)
        {
            Log(Level.Error, ex.Message);
        }

        /// <summary>
        /// A message with one named value.
        /// </summary>
        public void Log(Level level, string message, string key, object value)
        {
            Log(level, message.AppendKvp(key, value));
        }

        public void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            Log(level, message.AppendKvps(kvps));
        }

        public void Log(object sender, Level level, string message)
        {
            Log(sender, level, message, null);
        }

        /// <summary>A message of the caller with one named value.</summary>
        public void Log(object sender, Level level, string message, string key, object value)
        {
            Log(sender, level, message.AppendKvp(key, value));
        }

        /// <summary>
        /// The audit log the objects write who did what to (an event log); none until the host
        /// sets one.
        /// </summary>
        public static AuditLogger AuditLogger { get; set; }

        /// <summary>An audit entry: the caller, the kind of entry and its id, the message and its values.</summary>
        public void Log(object sender, EventLogEntryType type, int eventId, string message, Dictionary<string, object> kvps)
        {
            AuditLogger?.Log(sender, type, eventId, message, kvps);
        }

        /// <summary>
        /// Progress of a call (a verbose read, an import, a test) for its caller. The object
        /// protocol has no progress message, so the progress goes to the object's log with the
        /// caller and, from 1 to 100, the percentage done.
        /// </summary>
        public void FireCommandProgress(object sender, Level level, string message, int progress = 0)
        {
            Log(sender, level, progress > 0 ? $"{message}  ({progress}%)" : message);
        }

        #endregion

        #region Interface

        /// <summary>The object's interface as clients see it.</summary>
        public ObjectInterface ObjectInterface
        {
            get
            {
                if (objectInterface == null)
                {
                    BuildInterface();
                }
                return objectInterface;
            }
        }

        private void BuildInterface()
        {
            Type type = GetType();
            List<Method> methods = new List<Method>();
            Dictionary<string, MethodInfo> infos = new Dictionary<string, MethodInfo>();
            foreach (MethodInfo mi in type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.IsDefined(typeof(ObjectInterfaceAttribute), true)))
            {
                if (infos.ContainsKey(mi.Name))
                {
                    continue;
                }
                var method = new Method(mi.Name, mi.GetParameters().Select(p => ToVariable(p.Name, p.ParameterType)).ToArray(), ToVariable("return", UnwrapTask(mi.ReturnType)));
                infos.Add(mi.Name, mi);
                methods.Add(method);
            }

            Event[] events = type.GetEvents(BindingFlags.Public | BindingFlags.Instance)
                .Where(e => e.IsDefined(typeof(ObjectInterfaceAttribute), true))
                .Select(e => new Event(e.Name, e.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => ToVariable(p.Name, p.ParameterType)).ToArray()))
                .ToArray();

            Variable[] variables = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.IsDefined(typeof(ObjectInterfaceAttribute), true))
                .Select(p => ToVariable(p.Name, p.PropertyType))
                .ToArray();

            methodInfos = infos;
            objectInterface = new ObjectInterface(Id, Name, Description, methods.ToArray(), events, variables);
        }

        private static Type UnwrapTask(Type type)
        {
            if (type == typeof(Task))
            {
                return typeof(void);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                return type.GetGenericArguments()[0];
            }
            return type;
        }

        private static Variable ToVariable(string name, Type type)
        {
            bool isArray = type.IsArray;
            return new Variable(name, ToDataType(isArray ? type.GetElementType() : type), isArray);
        }

        /// <summary>The wire type of a .NET type; enums travel as their underlying type, anything else as VOID.</summary>
        private static DataTypes ToDataType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                type = Enum.GetUnderlyingType(type);
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return DataTypes.BOOL;
                case TypeCode.Byte: return DataTypes.BYTE;
                case TypeCode.Int16: return DataTypes.INT16;
                case TypeCode.UInt16: return DataTypes.UINT16;
                case TypeCode.Int32: return DataTypes.INT;
                case TypeCode.UInt32: return DataTypes.UINT;
                case TypeCode.Int64: return DataTypes.INT64;
                case TypeCode.UInt64: return DataTypes.UINT64;
                case TypeCode.String: return DataTypes.STRING;
                case TypeCode.Decimal: return DataTypes.DECIMAL;
                case TypeCode.DateTime: return DataTypes.DATETIME;
            }
            return typeof(ISerializable).IsAssignableFrom(type) ? DataTypes.SERIALIZABLE : DataTypes.VOID;
        }

        internal Method GetMethod(string name)
        {
            return ObjectInterface.Methods.FirstOrDefault(m => m.Name == name);
        }

        internal Event GetEvent(string name)
        {
            return ObjectInterface.Events.FirstOrDefault(e => e.Name == name);
        }

        internal Variable GetVariable(string name)
        {
            return ObjectInterface.Variables.FirstOrDefault(v => v.Name == name);
        }

        /// <summary>
        /// Calls a remote method with the values read from the wire; an object parameter named sender gets the
        /// caller. An async method is awaited and its result returned.
        /// </summary>
        internal object Invoke(string name, object[] values, Sender sender)
        {
            MethodInfo mi = methodInfos[name];
            ParameterInfo[] parameters = mi.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (type == typeof(object) && parameters[i].Name == "sender")
                {
                    args[i] = sender;
                }
                else
                {
                    args[i] = ConvertArgument(values[i], type);
                }
            }

            object result;
            try
            {
                result = mi.Invoke(this, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }

            if (result is Task task)
            {
                task.GetAwaiter().GetResult();
                result = mi.ReturnType.IsGenericType ? mi.ReturnType.GetProperty("Result").GetValue(task) : null;
            }
            return result;
        }

        private static object ConvertArgument(object value, Type type)
        {
            if (value == null)
            {
                return null;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum)
            {
                return Enum.ToObject(target, value);
            }
            if (target.IsArray && target.GetElementType().IsEnum && value is Array values)
            {
                Array result = Array.CreateInstance(target.GetElementType(), values.Length);
                for (int i = 0; i < values.Length; i++)
                {
                    result.SetValue(Enum.ToObject(target.GetElementType(), values.GetValue(i)), i);
                }
                return result;
            }
            return value;
        }

        #endregion

        #region Subscriptions

        internal uint Subscribe(Event e, RemoteObjectAccessProtocolServer oap)
        {
            uint subscriptionId = (uint)Interlocked.Increment(ref lastSubscriptionId);
            lock (subscriptions)
            {
                subscriptions.Add(subscriptionId, new EventSubscription(subscriptionId, e, oap));
            }
            return subscriptionId;
        }

        internal bool IsSubscribed(uint subscriptionId, RemoteObjectAccessProtocolServer oap)
        {
            lock (subscriptions)
            {
                return subscriptions.TryGetValue(subscriptionId, out EventSubscription subscription) && subscription.OAP == oap;
            }
        }

        /// <summary>Drops every subscription of a protocol instance (its session has closed).</summary>
        public virtual void UnSubscribe(RemoteObjectAccessProtocolServer oap)
        {
            lock (subscriptions)
            {
                foreach (uint subscriptionId in subscriptions.Values.Where(s => s.OAP == oap).Select(s => s.SubscriptionId).ToArray())
                {
                    subscriptions.Remove(subscriptionId);
                }
            }
        }

        public void UnSubscribeFromEvent(uint subscriptionId)
        {
            lock (subscriptions)
            {
                subscriptions.Remove(subscriptionId);
            }
        }

        /// <summary>Sends an event to every subscriber.</summary>
        protected void FireEventSubscriptions(string name, object[] parameters)
        {
            Fire(name, parameters, s => true, false);
        }

        /// <summary>Sends an event to the subscribers connected from the given host (name or address).</summary>
        protected void FireEventSubscriptions(string name, object[] parameters, string host)
        {
            Fire(name, parameters, s => s.OAP.IsFromHost(host), false);
        }

        /// <summary>
        /// Sends an event to every subscriber but the sender's own session. Unless sendImmediately is set the
        /// event is sent from the thread pool and this call does not wait.
        /// </summary>
        protected void FireEventSubscriptions(string name, object[] parameters, object sender = null, bool sendImmediately = false)
        {
            SessionBase senderSession = (sender as Sender)?.Session;
            Fire(name, parameters, s => senderSession == null || s.OAP.Session != senderSession, sendImmediately);
        }

        /// <summary>Sends an event to one subscription, when it belongs to the given session.</summary>
        protected void FireEventSubscriptions(string name, uint subscriptionId, object[] parameters, object session, bool sendImmediately = false)
        {
            Fire(name, parameters, s => s.SubscriptionId == subscriptionId && (session == null || s.OAP.Session == session), sendImmediately);
        }

        /// <summary>Sends a variable's new value to the subscribers of that variable.</summary>
        protected void FireVariableSubscriptions(string name, object value)
        {
            Fire(name, new object[] { value }, s => true, false);
        }

        private void Fire(string name, object[] parameters, Func<EventSubscription, bool> match, bool sendImmediately)
        {
            EventSubscription[] targets;
            lock (subscriptions)
            {
                targets = subscriptions.Values.Where(s => s.Event.Name == name && match(s)).ToArray();
            }

            foreach (EventSubscription subscription in targets)
            {
                if (sendImmediately)
                {
                    Send(subscription, parameters);
                }
                else
                {
                    Task.Run(() => Send(subscription, parameters));
                }
            }
        }

        private void Send(EventSubscription subscription, object[] parameters)
        {
            try
            {
                subscription.OAP.SendEvent(Id, subscription, parameters);
            }
            catch (Exception ex)
            {
                if (subscription.OAP.Session.IsClosed)
                {
                    UnSubscribeFromEvent(subscription.SubscriptionId);
                }
                else
                {
                    Log(Level.Error, $"Unable to send {subscription.Event.Name}: {ex.Message}");
                }
            }
        }

        #endregion

        #region Upload

        /// <summary>
        /// A client has uploaded a file to this object. The file is a temporary one the object owns; by default
        /// it is deleted.
        /// </summary>
        public virtual void OnStreamUploaded(SessionBase session, ushort commandId, FileInfo fi, uint userCommand, string fileName)
        {
            fi.Delete();
        }

        #endregion
    }
}
