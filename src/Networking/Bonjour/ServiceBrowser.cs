/*
 * Browses for services of one type and keeps a list of those currently announced, raising
 * OnServiceAdded and OnServiceRemoved as the library reports changes. Browse processes replies on
 * a thread-pool thread, so the list and both events are touched from that thread.
 */
using System;
using System.Collections.Generic;

namespace Networking.Bonjour
{
    public class ServiceBrowser
    {

        private IntPtr serviceRef;
        protected Native.DNSServiceBrowseReply browseReply;
        public delegate void ServiceAdded(ServiceBrowser browser, Service service);
        public delegate void ServiceRemoved(ServiceBrowser browser, Service service);
        public event ServiceAdded OnServiceAdded;
        public event ServiceRemoved OnServiceRemoved;
        private List<Service> services = new List<Service>();

        public ServiceBrowser()
        {
            browseReply = new Native.DNSServiceBrowseReply(onBrowseCallback);
        }

        public void Browse(string serviceType)
        {
            // Interface index 0 and a null domain browse all interfaces in the default domains.
            var err = Native.DNSServiceBrowse(out serviceRef, Native.ServiceFlags.None, 0, serviceType, null, browseReply, System.IntPtr.Zero);

            if (err != Native.ServiceError.NoError)
            {
                return;
            }
            
            Native.ProcessServiceRef(serviceRef, true);
        }

        protected void onBrowseCallback(IntPtr sdRef, Native.ServiceFlags flags, uint interfaceIndex, Native.ServiceError errorCode, string serviceName, string serviceType, string replyDomain, IntPtr context)
        {
            // The Add flag marks a newly found service; without it the reply reports one that went
            // away.
            if ((flags & Native.ServiceFlags.Add) == Native.ServiceFlags.Add)
            {
                Service service = new Service(serviceName, serviceType, replyDomain, interfaceIndex);
                // Each add reply creates a new entry, even when an equal one is already listed.
                services.Add(service);

                if (OnServiceAdded != null && OnServiceAdded.GetInvocationList().Length > 0)
                {
                    OnServiceAdded(this, service);
                }
            }
            else // Service Removed
            {
                Service svcFound = null;

                foreach (var svc in services)
                {
                    // Removal matches on name and type only and takes the first entry; domain and
                    // interface are not compared, and when nothing matches no event is raised.
                    if (svc.ServiceName.Equals(serviceName) && svc.ServiceType.Equals(serviceType))
                    {
                        svcFound = svc;
                        break;
                    }
                }

                if (svcFound == null)
                {
                    return;
                }

                services.Remove(svcFound);

                if (OnServiceRemoved != null && OnServiceRemoved.GetInvocationList().Length > 0)
                {
                    OnServiceRemoved(this, svcFound);
                }
            }
        }
    }

}
