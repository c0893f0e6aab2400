/*
 * Represents one DNS-SD service that can be published or resolved through the Native bindings.
 * Publish registers the name, type, domain, port and TXT data and processes the registration in
 * the background until Unpublish releases the reference. Resolve starts a resolve whose callback
 * stores the port, then runs A and AAAA queries on the same thread, appending to Addresses before
 * OnResolved is raised.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;

namespace Networking.Bonjour
{
    public class Service
    {
        /// <summary>
        /// Held in fields so that the delegates handed to native code stay reachable for the
        /// object's lifetime.
        /// </summary>
        protected Native.DNSServiceRegisterReply registerReplyCallback;
        protected Native.DNSServiceResolveReply resolveReplyCallback;

        public string ServiceName { get; set; }
        public string ServiceType { get; set; }
        public string ServiceDomain { get; set; }
        public uint ServiceInterfaceIndex { get; set; }
        public UInt16 Port { get; set; }

        public IntPtr publishServiceRef;
        public IntPtr resolveServiceRef;

        public TxtRecord TxtRecord { get; protected set; }

        /// <summary>
        /// Filled by record-query replies; Resolve does not clear it, so addresses from every
        /// resolve accumulate.
        /// </summary>
        public List<IPAddress> Addresses = new List<IPAddress>();

        public delegate void Resolved(Service svc);

        public event Resolved OnResolved;

        public Service()
        {
            registerReplyCallback = new Native.DNSServiceRegisterReply(onServiceRegisterReply);
            resolveReplyCallback = new Native.DNSServiceResolveReply(onServiceResolveReply);

            // Create an empty TxtRecord
            TxtRecord = new TxtRecord();

            // Set publishing defaults
            ServiceDomain = null;
            // Zero registers on all interfaces, and with a null domain the library picks the
            // default domain.
            ServiceInterfaceIndex = 0;
        }

        public Service(string name, string type, string domain, uint interfaceIndex)
        {
            registerReplyCallback = new Native.DNSServiceRegisterReply(onServiceRegisterReply);
            resolveReplyCallback = new Native.DNSServiceResolveReply(onServiceResolveReply);
            TxtRecord = new TxtRecord();
            ServiceName = name;
            ServiceType = type;
            ServiceDomain = domain;
            ServiceInterfaceIndex = interfaceIndex;
        }

        #region Publishing

        public void Publish()
        {
            var txtRecord = TxtRecord.GetBytes();
            // Port is stored in host order but the library wants network order; the short cast
            // keeps the bit pattern, so on a little-endian host 8080 (0x1F90) is sent as 0x901F.
            var port = (ushort)IPAddress.HostToNetworkOrder((short)Port);
            var err = Native.DNSServiceRegister(out publishServiceRef, Native.ServiceFlags.Add, this.ServiceInterfaceIndex, this.ServiceName, this.ServiceType, this.ServiceDomain, null, port, (ushort)txtRecord.Length, txtRecord, registerReplyCallback, System.IntPtr.Zero);

            // A failed registration returns silently; no callback runs and no error is surfaced.
            if (err != Native.ServiceError.NoError)
            {
                return;
            }

            Native.ProcessServiceRef(publishServiceRef, true);
        }

        public void Unpublish()
        {
            // The zero check makes repeated calls a no-op, and clearing the field keeps the
            // reference from being released twice.
            if (this.publishServiceRef != System.IntPtr.Zero)
            {
                Native.DNSServiceRefDeallocate(this.publishServiceRef);
                this.publishServiceRef = System.IntPtr.Zero;
            }
        }

        /// <summary>
        /// Registration results, error codes included, are accepted without any handling.
        /// </summary>
        protected void onServiceRegisterReply(IntPtr sdRef, Native.ServiceFlags flags, Native.ServiceError errorCode, string name, string regtype, string domain, IntPtr context)
        {
        }

        #endregion

        #region Resolving
        public void Resolve()
        {
            var err = Native.DNSServiceResolve(out resolveServiceRef, Native.ServiceFlags.None, ServiceInterfaceIndex, ServiceName, ServiceType, ServiceDomain, resolveReplyCallback, System.IntPtr.Zero);

            if (err != Native.ServiceError.NoError)
            {
                return;
            }

            Native.ProcessServiceRef(resolveServiceRef, true);
        }

        protected void onServiceResolveReply(IntPtr sdRef, Native.ServiceFlags flags, uint interfaceIndex, Native.ServiceError errorCode, string fullname, string hosttarget, UInt16 port, UInt16 txtLen, IntPtr txtRecord, IntPtr context)
        {
            // Converts back from network order, reversing the swap in Publish.
            this.Port = (ushort)IPAddress.NetworkToHostOrder((short)port);

            // The resolve reference is released at the first reply, so each Resolve call handles
            // one result.
            Native.DNSServiceRefDeallocate(sdRef);

            var proxy = new Native.DNSServiceQueryRecordReply(onQueryRecordReply);

            IntPtr ipv4Ref;
            // hosttarget is the host name from the resolve; its address records are queried by
            // name, A for IPv4 first and then AAAA for IPv6.
            var err = Native.DNSServiceQueryRecord(out ipv4Ref, Native.ServiceFlags.None, interfaceIndex, hosttarget, Native.ServiceType.A, Native.ServiceClass.IN, proxy, System.IntPtr.Zero);
            if (err == Native.ServiceError.NoError)
            {
                // Processed on this thread rather than in the background, so replies handled here
                // reach Addresses before OnResolved runs.
                Native.ProcessServiceRef(ipv4Ref, false);
            }

            IntPtr ipv6Ref;
            err = Native.DNSServiceQueryRecord(out ipv6Ref, Native.ServiceFlags.None, interfaceIndex, hosttarget, Native.ServiceType.AAAA, Native.ServiceClass.IN, proxy, System.IntPtr.Zero);
            if (err == Native.ServiceError.NoError)
            {
                Native.ProcessServiceRef(ipv6Ref, false);
            }

            if (OnResolved != null && OnResolved.GetInvocationList().Length > 0)
            {
                OnResolved(this);
            }
        }

        protected void onQueryRecordReply(IntPtr sdRef, Native.ServiceFlags flags, uint interfaceIndex, Native.ServiceError errorCode, string fullname, Native.ServiceType rrtype, Native.ServiceClass rrclass, ushort rdlen, IntPtr rdata, uint ttl, IntPtr context)
        {
            Native.DNSServiceRefDeallocate(sdRef);

            // Only rdata of exactly 4 bytes for A or 16 bytes for AAAA is accepted, the sizes
            // IPAddress takes for IPv4 and IPv6; anything else is dropped.
            if (rrtype == Native.ServiceType.A && rdlen == 4)
            {
                byte[] buf = new byte[rdlen];
                Marshal.Copy(rdata, buf, 0, rdlen);
                IPAddress ip = new IPAddress(buf);
                Addresses.Add(ip);
            }
            else if (rrtype == Native.ServiceType.AAAA && rdlen == 16)
            {
                byte[] buf = new byte[rdlen];
                Marshal.Copy(rdata, buf, 0, rdlen);
                IPAddress ip = new IPAddress(buf);
                Addresses.Add(ip);
            }
        }
        #endregion
    }

}
