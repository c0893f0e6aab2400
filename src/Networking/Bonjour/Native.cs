/*
 * Declares P/Invoke bindings to the Bonjour dns_sd library, with the enums and callback delegates
 * its functions use, plus helpers that drive a service reference. A caller starts a browse,
 * resolve, register or record query, gets back a reference, and hands it to ProcessServiceRef,
 * which keeps calling DNSServiceProcessResult so the library invokes the supplied delegate. The
 * TXTRecord functions build and read TXT data through a record handle the caller allocates.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Networking.Bonjour
{
    public static class Native
    {

        #region Enums

        /// <summary>
        /// Error codes returned by the dns_sd calls and passed to callbacks; zero is success and
        /// failures are negative values starting at -65537.
        /// </summary>
        public enum ServiceError : int
        {
            NoError = 0,
            Unknown = -65537,
            NoSuchName = -65538,
            NoMemory = -65539,
            BadParam = -65540,
            BadReference = -65541,
            BadState = -65542,
            BadFlags = -65543,
            Unsupported = -65544,
            NotInitialized = -65545,
            AlreadyRegistered = -65547,
            NameConflict = -65548,
            Invalid = -65549,
            Firewall = -65550,
            Incompatible = -65551,
            BadInterfaceIndex = -65552,
            Refused = -65553,
            NoSuchRecord = -65554,
            NoAuth = -65555,
            NoSuchKey = -65556,
            NATTraversal = -65557,
            DoubleNAT = -65558,
            BadTime = -65559
        };

        /// <summary>
        /// Bit flags passed to and reported by the library; combine them with | and test them with
        /// &amp;, as ServiceBrowser does with Add to tell an added service from a removed one.
        /// </summary>
        [Flags]
        public enum ServiceFlags : int
        {
            None = 0,
            MoreComing = 0x1,
            Add = 0x2,
            Default = 0x4,
            NoAutoRename = 0x8,
            Shared = 0x10,
            Unique = 0x20,
            BrowseDomains = 0x40,
            RegistrationDomains = 0x80,
            LongLivedQuery = 0x100,
            AllowRemoteQuery = 0x200,
            ForceMulticast = 0x400
        };

        /// <summary>
        /// DNS resource record type numbers; Service queries A (1) for IPv4 and AAAA (28) for IPv6
        /// addresses.
        /// </summary>
        public enum ServiceType : ushort
        {
            A = 1,
            NS = 2,
            MD = 3,
            MF = 4,
            CNAME = 5,
            SOA = 6,
            MB = 7,
            MG = 8,
            MR = 9,
            NULL = 10,
            WKS = 11,
            PTR = 12,
            HINFO = 13,
            MINFO = 14,
            MX = 15,
            TXT = 16,
            RP = 17,
            AFSDB = 18,
            X25 = 19,
            ISDN = 20,
            RT = 21,
            NSAP = 22,
            NSAP_PTR = 23,
            SIG = 24,
            KEY = 25,
            PX = 26,
            GPOS = 27,
            AAAA = 28,
            LOC = 29,
            NXT = 30,
            EID = 31,
            NIMLOC = 32,
            SRV = 33,
            ATMA = 34,
            NAPTR = 35,
            KX = 36,
            CERT = 37,
            A6 = 38,
            DNAME = 39,
            SINK = 40,
            OPT = 41,
            TKEY = 249,
            TSIG = 250,
            IXFR = 251,
            AXFR = 252,
            MAILB = 253,
            MAILA = 254,
            ANY = 255
        };

        /// <summary>
        /// Record class; only IN, the Internet class, is used.
        /// </summary>
        public enum ServiceClass : ushort
        {
            IN = 1
        };

        #endregion

        #region Callbacks

        /// <summary>
        /// Callback signatures invoked by the library while DNSServiceProcessResult runs; a
        /// delegate passed in must stay referenced from managed code for as long as the native side
        /// can call it, and Service and ServiceBrowser keep theirs in fields.
        /// </summary>
        public delegate void DNSServiceBrowseReply(IntPtr sdRef, ServiceFlags flags, uint interfaceIndex, ServiceError errorCode, string serviceName, string regtype, string replyDomain, IntPtr context);

        public delegate void DNSServiceQueryRecordReply(IntPtr sdRef, ServiceFlags flags, uint interfaceIndex, ServiceError errorCode, string fullname, ServiceType rrtype, ServiceClass rrclass, UInt16 rdlen, IntPtr rdata, UInt32 ttl, IntPtr context);

        public delegate void DNSServiceRegisterReply(IntPtr sdRef, ServiceFlags flags, ServiceError errorCode, string name, string regtype, string domain, IntPtr context);

        public delegate void DNSServiceResolveReply(IntPtr sdRef, ServiceFlags flags, uint interfaceIndex, ServiceError errorCode, string fullname, string hosttarget, UInt16 port, UInt16 txtLen, IntPtr txtRecord, IntPtr context);

        #endregion

        #region DLL Imports

        /// <summary>
        /// Releases a reference and ends its operation; for a registration this also withdraws the
        /// published service.
        /// </summary>
        [DllImport("dnssd.dll", EntryPoint = "DNSServiceRefDeallocate")]
        extern public static void DNSServiceRefDeallocate(IntPtr sdRef);

        /// <summary>
        /// Reads the next reply for the reference and invokes its callback on the calling thread,
        /// blocking until a reply is available.
        /// </summary>
        [DllImport("dnssd.dll", EntryPoint = "DNSServiceProcessResult")]
        extern public static ServiceError DNSServiceProcessResult(IntPtr sdRef);

        [DllImport("dnssd.dll", EntryPoint = "DNSServiceRefSockFD")]
        extern public static int DNSServiceRefSockFD(IntPtr sdRef);

        [DllImport("dnssd.dll", EntryPoint = "DNSServiceCreateConnection")]
        extern public static ServiceError DNSServiceCreateConnection(out IntPtr sdRef);

        /// <summary>
        /// Each start function writes a new reference to sdRef; a null domain means the default
        /// domains and interface index 0 means all interfaces.
        /// </summary>
        [DllImport("dnssd.dll", EntryPoint = "DNSServiceBrowse")]
        extern public static ServiceError DNSServiceBrowse(out IntPtr sdRef, ServiceFlags flags, uint interfaceIndex, string regtype, string domain, DNSServiceBrowseReply callBack, IntPtr context);

        [DllImport("dnssd.dll", EntryPoint = "DNSServiceResolve")]
        extern public static ServiceError DNSServiceResolve(out IntPtr sdRef, ServiceFlags flags, uint interfaceIndex, string name, string regtype, string domain, DNSServiceResolveReply callBack, IntPtr context);

        [DllImport("dnssd.dll", EntryPoint = "DNSServiceRegister")]
        extern public static ServiceError DNSServiceRegister(out IntPtr sdRef, ServiceFlags flags, uint interfaceIndex, string name, string regtype, string domain, string host, UInt16 port, UInt16 txtLen, byte[] txtRecord, DNSServiceRegisterReply callBack, IntPtr context);

        [DllImport("dnssd.dll", EntryPoint = "DNSServiceQueryRecord")]
        extern public static ServiceError DNSServiceQueryRecord(out IntPtr sdRef, ServiceFlags flags, UInt32 interfaceIndex, string fullname, ServiceType rrtype, ServiceClass rrclass, DNSServiceQueryRecordReply callBack, IntPtr context);

        /// <summary>
        /// txtRecord points at the 16-byte opaque record reference; a zero bufferLen with a null
        /// buffer lets the library allocate storage as values are added.
        /// </summary>
        [DllImport("dnssd.dll", EntryPoint = "TXTRecordCreate")]
        extern public static void TXTRecordCreate(IntPtr txtRecord, UInt16 bufferLen, IntPtr buffer);

        [DllImport("dnssd.dll", EntryPoint = "TXTRecordDeallocate")]
        extern public static void TXTRecordDeallocate(IntPtr txtRecord);

        [DllImport("dnssd.dll", EntryPoint = "TXTRecordGetItemAtIndex")]
        extern public static ServiceError TXTRecordGetItemAtIndex(UInt16 txtLen, IntPtr txtRecord, UInt16 index, UInt16 keyBufLen, [In][Out][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 3)] byte[] key, out byte valueLen, out IntPtr value);

        /// <summary>
        /// key must be a null-terminated byte string; valueSize is a signed byte, so no size above
        /// 127 can be expressed, and TxtRecord.Add truncates values to fit.
        /// </summary>
        [DllImport("dnssd.dll", EntryPoint = "TXTRecordSetValue")]
        extern public static ServiceError TXTRecordSetValue(IntPtr txtRecord, byte[] key, sbyte valueSize, byte[] value);

        [DllImport("dnssd.dll", EntryPoint = "TXTRecordRemoveValue")]
        extern public static ServiceError TXTRecordRemoveValue(IntPtr txtRecord, byte[] key);

        [DllImport("dnssd.dll", EntryPoint = "TXTRecordGetLength")]
        extern public static UInt16 TXTRecordGetLength(IntPtr txtRecord);

        [DllImport("dnssd.dll", EntryPoint = "TXTRecordGetBytesPtr")]
        extern public static IntPtr TXTRecordGetBytesPtr(IntPtr txtRecord);

        [DllImport("dnssd.dll", EntryPoint = "TXTRecordGetCount")]
        extern public static UInt16 TXTRecordGetCount(UInt16 txtLen, IntPtr txtRecord);

        #endregion


        /// <summary>
        /// The call with a zero reference only forces dnssd.dll to load, and its result is ignored.
        /// Only DllNotFoundException yields false; any other exception propagates.
        /// </summary>
        public static bool IsAvailable()
        {
            try
            {
                DNSServiceProcessResult(IntPtr.Zero);
                return true;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// With inBackground true the loop runs on a thread-pool thread and this returns at once,
        /// so callbacks and the events raised from them arrive on that thread; with false the
        /// caller blocks until the loop ends.
        /// </summary>
        public static void ProcessServiceRef(IntPtr svc, bool inBackground)
        {
            if (inBackground)
            {
                ThreadPool.QueueUserWorkItem(_processServiceRef, svc);
            }
            else
            {
                _processServiceRef(svc);
            }
        }

        private static void _processServiceRef(object o)
        {
            IntPtr d = (IntPtr)o;
            // Each DNSServiceProcessResult call dispatches one reply to its callback; the loop
            // stops at the first result other than NoError.
            do
            {
            } while (Native.DNSServiceProcessResult(d) == ServiceError.NoError);
        }
    }

}
