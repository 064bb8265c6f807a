/*
 * Maps an action type to the service object that carries it out, handing the sender, logger and
 * optional executable unchanged to each constructor. The delegate overload wraps its callback in
 * an ActionLogger and forwards to the main overload, so a single switch decides the service for
 * both.
 */
using System;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Makes the service that runs actions of a kind. The logger is a monitor or other
    /// executable, a service object, or a plain delegate.
    /// </summary>
    public static class ActionServiceFactory
    {
        public static BaseActionService Create(Sender sender, ActionTypes type, ISenderLogger logger, BaseExecutable executable = null)
        {
            switch (type)
            {
                case ActionTypes.Email: return new EmailActionService(sender, logger, executable);
                case ActionTypes.EventLog: return new EventLogActionService(sender, logger, executable);
                case ActionTypes.File: return new FileActionService(sender, logger, executable);
                case ActionTypes.Desktop: return new DesktopActionService(sender, logger, executable);
                case ActionTypes.Sms: return new SmsActionService(sender, logger, executable);
                case ActionTypes.SnmpTrap: return new SnmpTrapActionService(sender, logger, executable);
                case ActionTypes.ExecuteProcess: return new ProcessActionService(sender, logger, executable);
                case ActionTypes.Service: return new ServiceActionService(sender, logger, executable);
                case ActionTypes.Syslog: return new SyslogActionService(sender, logger, executable);
                case ActionTypes.Database: return new DatabaseActionService(sender, logger, executable);
                // Executable and ExecuteProcess both map to ProcessActionService.
                case ActionTypes.Executable: return new ProcessActionService(sender, logger, executable);
                // An unlisted type throws NotSupportedException, and the type is appended to the
                // message as a key/value pair.
                default: throw new NotSupportedException(Resources.ACTION_ERROR.AppendKvp(Resources.TYPE, type));
            }
        }

        public static BaseActionService Create(Sender sender, ActionTypes type, Action<Level, string> logger, BaseExecutable executable = null)
        {
            // Wrapping the delegate lets both overloads share one switch.
            return Create(sender, type, new ActionLogger(logger), executable);
        }
    }
}
