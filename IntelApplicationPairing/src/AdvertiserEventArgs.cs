/*
 * Carries the result of an advertiser operation to event handlers: a status plus the instance
 * name, application protocol and domain it refers to. The constructor is internal, so only code in
 * this assembly creates these, and the private setters keep the values fixed after construction.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Permissions;
using System.Diagnostics.Contracts;

namespace Intel.ApplicationPairing
{
    public class AdvertiserEventArgs : EventArgs
    {
        internal AdvertiserEventArgs(IapStatus status, string instanceName, string applicationProtocol, Domains domain)
        {
            Status = status;
            InstanceName = instanceName;
            ApplicationProtocol = applicationProtocol;
            Domain = domain;
        }

        public IapStatus Status { get; private set; }

        public string InstanceName { get; private set; }

        public string ApplicationProtocol { get; private set; }

        public Domains Domain { get; private set; }

        /// <summary>
        /// Builds one space-separated line of type name, status, instance name, protocol and
        /// domain; a null name or protocol appends nothing, leaving two spaces side by side.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(GetType().ToString());
            builder.Append(": ");
            builder.Append(Status);
            builder.Append(" ");
            builder.Append(InstanceName);
            builder.Append(" ");
            builder.Append(ApplicationProtocol);
            builder.Append(" ");
            builder.Append(Domain);
            return builder.ToString();
        }
    }
}
