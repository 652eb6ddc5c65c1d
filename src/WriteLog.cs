/*
 * Static logging facade over one LogWriter shared by the whole process. Each level has an overload
 * that takes a tenant and one that does not, which passes Guid.Empty instead. Unless a caller
 * supplies parentMethod, the compiler fills it with the calling member's name. Every overload
 * formats its text the same way before handing it to the writer.
 */
using System;
using System.Runtime.CompilerServices;

namespace Shared
{
    public class Log
    {
        private static LogWriter LogWriter;

        static Log()
        {
            // The file name joins the app domain's friendly name and the upper-cased machine name,
            // giving for example "App.exe_HOST01.log", so logs differ by application and by
            // machine.
            LogWriter = new LogWriter(AppDomain.CurrentDomain.FriendlyName + "_" + Environment.MachineName.ToUpper() + ".log"){Verbose = true};
        }

        public static void Info(Guid tenant, string message, [CallerMemberName] string parentMethod = "")
        {
            LogWriter.Info(FormatMessage(tenant, parentMethod, message));
        }
        public static void Info(string message, [CallerMemberName] string parentMethod = "")
        {
            LogWriter.Info(FormatMessage(Guid.Empty, parentMethod, message));
        }
        public static void Warning(Guid tenant, string message, [CallerMemberName] string parentMethod = "")
        {
            LogWriter.Warning(FormatMessage(tenant, parentMethod, message));
        }
        public static void Warning(string message, [CallerMemberName] string parentMethod = "")
        {
            LogWriter.Warning(FormatMessage(Guid.Empty, parentMethod, message));
        }
        public static void Error(Guid tenant, string message, [CallerMemberName] string parentMethod = "")
        {
            LogWriter.Error(FormatMessage(tenant, parentMethod, message));
        }
        public static void Error(string message, [CallerMemberName] string parentMethod = "")
        {
            LogWriter.Error(FormatMessage(Guid.Empty, parentMethod, message));
        }
        public static void Debug(Guid tenant, string message, [CallerMemberName] string parentMethod = "")
        {
            LogWriter.Debug(FormatMessage(tenant, parentMethod, message));
        }
        public static void Debug(string message, [CallerMemberName] string parentMethod = "")
        {
            LogWriter.Debug(FormatMessage(Guid.Empty, parentMethod, message));
        }
        private static string FormatMessage(Guid tenant, string parentMethod, string message)
        {
            // Produces "tenant method - message"; without a tenant, the prefix is
            // 00000000-0000-0000-0000-000000000000.
            return tenant + " " + parentMethod + " - " + message;
        }
    }
}
