/*
 * Picks the DataTemplate for a monitor or task tab by testing the runtime type of the bound view
 * model. The template properties are settable slots meant to be filled before WPF first asks for a
 * template, and SelectTemplate only reads them. Each recognised view model type maps to one
 * property, except that the memory and CPU view models share one threshold-percent template. An
 * item of any other type, or a null item, gets null back.
 */
using System.Windows;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Derives from WPF's DataTemplateSelector, so it can be assigned as a control's template
    /// selector and is called for each item that control displays.
    /// </summary>
    public class TemplateTestPropertiesSelector : DataTemplateSelector
    {
        /// <summary>
        /// These auto-properties default to null, so a branch whose property was never set returns
        /// null, the same as an unrecognised item.
        /// </summary>
        public DataTemplate DatabaseMonitorTabTemplate { get; set; }
        public DataTemplate DigitalSignatureMonitorTabTemplate { get; set; }
        public DataTemplate DnsMonitorTabTemplate { get; set; }
        public DataTemplate DnsBlMonitorTabTemplate { get; set; }
        public DataTemplate DomainExpirationMonitorTabTemplate { get; set; }
        public DataTemplate EmailMonitorTabTemplate { get; set; }
        public DataTemplate ImapMonitorTabTemplate { get; set; }
        public DataTemplate Pop3MonitorTabTemplate { get; set; }
        public DataTemplate SmtpMonitorTabTemplate { get; set; }
        public DataTemplate HttpMonitorTabTemplate { get; set; }
        public DataTemplate LdapMonitorTabTemplate { get; set; }
        public DataTemplate NtpFunctionTabTemplate { get; set; }
        public DataTemplate PerformanceCounterMonitorTabTemplate { get; set; }
        public DataTemplate PowerShellMonitorTabTemplate { get; set; }
        public DataTemplate PingMonitorTabTemplate { get; set; }
        public DataTemplate RegistryMonitorTabTemplate { get; set; }
        public DataTemplate SnmpGetMonitorTabTemplate { get; set; }
        public DataTemplate SSLCertificateMonitorTabTemplate { get; set; }
        public DataTemplate TcpPortMonitorTabTemplate { get; set; }
        public DataTemplate ThresholdPercentTabTemplate { get; set; }
        public DataTemplate TRMonitorTabTemplate { get; set; }
        public DataTemplate ProcessMonitorTabTemplate { get; set; }
        public DataTemplate ServiceMonitorTabTemplate { get; set; }
        public DataTemplate TaskFunctionTabTemplate { get; set; }
        public DataTemplate SqlServerTaskTabTemplate { get; set; }

        /// <summary>
        /// The tests run top to bottom and the first match returns. A view model that derives from
        /// a type tested earlier therefore gets that earlier template, so a new derived type must
        /// go above the type it extends. The container argument is never read, so the result
        /// depends on the item alone.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // An is test is false for a null item, so null falls through every branch to the final
            // else.
            if (item is ServerManagerLibrary.DatabaseMonitorTabViewModel)
            {
                return DatabaseMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.DigitalSignatureMonitorTabViewModel)
            {
                return DigitalSignatureMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.DnsMonitorTabViewModel)
            {
                return DnsMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.DNSBLMonitorTabViewModel)
            {
                return DnsBlMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.DomainExpirationMonitorTabViewModel)
            {
                return DomainExpirationMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.HttpMonitorTabViewModel)
            {
                return HttpMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.LdapMonitorTabViewModel)
            {
                return LdapMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.NtpFunctionTabViewModel)
            {
                return NtpFunctionTabTemplate;
            }
            else if (item is ServerManagerLibrary.PerformanceCounterMonitorTabViewModel)
            {
                return PerformanceCounterMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.PingMonitorTabViewModel)
            {
                return PingMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.PowerShellMonitorTabViewModel)
            {
                return PowerShellMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.ProcessMonitorTabViewModel)
            {
                return ProcessMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.RegistryMonitorTabViewModel)
            {
                return RegistryMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.ServiceMonitorTabViewModel)
            {
                return ServiceMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.SnmpGetMonitorTabViewModel)
            {
                return SnmpGetMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.SSLCertificateMonitorTabViewModel)
            {
                return SSLCertificateMonitorTabTemplate;
            }
            else if (item is ServerManagerLibrary.TcpPortMonitorTabViewModel)
            {
                return TcpPortMonitorTabTemplate;
            }            
            else if (item is ServerManagerLibrary.TRMonitorTabViewModel)
            {
                return TRMonitorTabTemplate;
            }            
            else if (item is ServerManagerLibrary.EmailMonitorTabViewModel)
            {
                // This check comes before the SMTP, POP3 and IMAP checks, so its position decides
                // which template an email-related subclass would receive.
                return EmailMonitorTabTemplate;
            }            
            else if (item is ServerManagerLibrary.SmtpMonitorTabViewModel)
            {
                return SmtpMonitorTabTemplate;
            }            
            else if (item is ServerManagerLibrary.Pop3MonitorTabViewModel)
            {
                return Pop3MonitorTabTemplate;
            }            
            else if (item is ServerManagerLibrary.ImapMonitorTabViewModel)
            {
                return ImapMonitorTabTemplate;
            }
            else if(item is ServerManagerLibrary.MemoryMonitorTabViewModel || item is ServerManagerLibrary.CpuMonitorTabViewModel)
            {
                // Both MemoryMonitorTabViewModel and CpuMonitorTabViewModel land here, so the two
                // tab kinds share one layout and can't be styled apart without splitting this
                // branch.
                return ThresholdPercentTabTemplate;
            }
            else if(item is ServerManagerLibrary.TaskFunctionTabViewModel)
            {
                return TaskFunctionTabTemplate;
            }
            else if(item is ServerManagerLibrary.SqlServerTaskTabViewModel)
            {
                return SqlServerTaskTabTemplate;
            }
            else
            {
                // Reached for a null item and for any type not listed above. Supporting a new view
                // model type needs both a new template property and a new branch placed before
                // this else.
                return null;
            }

        }
    }
}
