/*
 * Drives a DNS-SD responder through native calls to claim a unique .local host name, publish an
 * instrument's LXI services on one adapter, re-register them when that adapter returns, and browse
 * the LAN for the same service types. Each registration opens its own native ref, held in a list
 * element, and then blocks in WaitForReply, which polls that ref's socket with select until the
 * callback stores a result or a stop flag is set. Name conflicts are met by retrying with a
 * numbered suffix. The chosen names, the registration inputs and the lists live in static fields
 * shared by all these methods. Browsing runs on a background worker that dispatches replies
 * through BrowseReply, ResolveReply and AddressReply before LxiMdnsServiceChanged fires, with
 * s_browseLock guarding the lists between threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Agilent.TMFramework.Connectivity
{
    public partial class LxiMdnsAdaptor
    {
        #region Member Variables

        /// <summary>
        /// The connection that holds the claimed host record; its Name is the host name. It stays
        /// open, so the record stays, until the next registration releases it.
        /// </summary>
        unsafe private static LxiMdnsServiceListElement* s_hostNameRecord;

        /// <summary>
        /// The services that have a DNS-SD type, in the order they are registered and browsed.
        /// ScpiRawControl and Address have none.
        /// </summary>
        private static readonly LxiMdnsServiceType[] s_dnsSdServiceTypes = {
            LxiMdnsServiceType.Lxi, LxiMdnsServiceType.Http, LxiMdnsServiceType.ScpiRaw,
            LxiMdnsServiceType.ScpiTelnet, LxiMdnsServiceType.Vxi11 };

        /// <summary>
        /// The callbacks are kept in fields so the collector never frees one the responder holds.
        /// </summary>
        unsafe private static NativeMethods.DNSServiceRegisterRecordReply s_registerRecordReply = Module1.RegisterRecordReply;
        unsafe private static NativeMethods.DNSServiceRegisterReply s_registerServiceReply = RegisterServiceReply;
        unsafe private static NativeMethods.DNSServiceBrowseReply s_browseReply = BrowseReply;
        unsafe private static NativeMethods.DNSServiceResolveReply s_resolveReply = ResolveReply;
        unsafe private static NativeMethods.DNSServiceQueryRecordReply s_addressReply = AddressReply;

        /// <summary>
        /// Held while the browse list is read or freed, so a handler removed on another thread
        /// never frees a ref the worker is using.
        /// </summary>
        private static object s_browseLock = new object();

        /// <summary>
        /// Set once the network change handlers are attached, so repeated registrations attach them
        /// only once.
        /// </summary>
        private static bool s_watchingAdapter;

        #endregion

        #region Private Methods (Host Name resolution)

        /// <summary>
        /// Claims resolvedHostName if given, else desiredHostName, then desiredHostName-2, -3, ...
        /// while another host holds the name. BadState means the job was cancelled.
        /// </summary>
        unsafe private static LxiMdnsError RegisterHostNameImpl(string resolvedHostName, string desiredHostName, string ipAddress) {
            // inet_addr returns 0xFFFFFFFF (INADDR_NONE) for text it cannot parse, so the sentinel
            // covers both a null and a bad ipAddress, and either gives BadParam. A parsed address
            // is in network byte order and becomes the A record's four data bytes.
            uint address = 0xFFFFFFFF;
            if (ipAddress != null) {
                // A NUL is appended because inet_addr reads a C string; fixed pins the array only
                // for the call.
                fixed (byte* text = Encoding.ASCII.GetBytes(ipAddress + "\0")) {
                    address = Module1.inet_addr((sbyte*)text);
                }
            }
            // Example: resolvedHostName null and desiredHostName "M-1" tries "M-1" first; a
            // resolved name such as "M-1-2" is tried first instead.
            string hostName = string.IsNullOrEmpty(resolvedHostName) ? desiredHostName : resolvedHostName;
            if ((address == 0xFFFFFFFF) || string.IsNullOrEmpty(hostName)) {
                return (LxiMdnsError.BadParam);
            }
            // Stored before any attempt so OnNetworkAddressChanged can repeat the registration
            // with the same inputs.
            s_desiredHostName = desiredHostName;
            s_hostIpAddress = ipAddress;

            // A new registration releases the previous one first
            ReleaseHostName();
            LxiMdnsError err;
            // Retries only while the responder reports NameConflict. Later attempts append -2, -3,
            // ... to desiredHostName, never to the resolved name. Example: "M-1" taken, then
            // "M-1-2" taken, then "M-1-3" claimed. Any other result, including BadState on cancel,
            // ends the loop.
            for (int suffix = 2; ; suffix++) {
                err = RegisterHostRecord(hostName, address);
                if (err != LxiMdnsError.NameConflict) {
                    break;
                }
                hostName = string.Format("{0}-{1}", desiredHostName, suffix);
            }
            // Only success updates s_resolvedHostName. The change event fires only when an earlier
            // name existed and differs, so the first claim raises nothing.
            if (err == LxiMdnsError.NoError) {
                string oldHostName = s_resolvedHostName;
                s_resolvedHostName = hostName;
                if ((oldHostName != null) && (oldHostName != hostName)) {
                    OnLxiMdnsHostNameChanged(new LxiMdnsHostNameChangedEventArgs(hostName, oldHostName));
                }
            }
            return (err);
        }

        /// <summary>
        /// Registers the unique A record hostName.local. on a connection of its own.
        /// </summary>
        unsafe private static LxiMdnsError RegisterHostRecord(string hostName, uint address) {
            // The element is stored in s_hostNameRecord before the native calls, so
            // ReleaseHostName can free it on any failure, including a conflict, before the next
            // attempt allocates another.
            LxiMdnsServiceListElement* record = NewServiceListElement(hostName, LxiMdnsServiceType.Address);
            s_hostNameRecord = record;
            _DNSServiceRef_t* connection;
            _DNSRecordRef_t* recordRef;
            // The host record is registered on a connection ref of its own; its socket is stored
            // in the element so WaitForReply can select on it.
            int err = Module1.DNSServiceCreateConnection(&connection);
            if (err == 0) {
                record->ServiceRef = connection;
                Module1.SetFd(record, Module1.DNSServiceRefSockFD(connection));
                // The Unique flag makes the responder probe and report a conflict if another host
                // holds the name. The data is the 4-byte network-order address, with a TTL of 120
                // seconds, and the element is the callback's context.
                err = NativeMethods.DNSServiceRegisterRecord(connection, &recordRef, NativeMethods.kDNSServiceFlagsUnique, 0,
                    hostName + ".local.", NativeMethods.kDNSServiceType_A, NativeMethods.kDNSServiceClass_IN, 4, &address, 120,
                    s_registerRecordReply, record);
            }
            if (err == 0) {
                // Blocks until the probe result arrives, or returns BadState once
                // s_registerHostNameStopNow is set.
                err = WaitForReply(record, ref s_registerHostNameStopNow);
            }
            // On any error the record and its connection are released, so a failed claim leaves
            // nothing behind. On success the connection stays open, and with it the record.
            if (err != 0) {
                ReleaseHostName();
            }
            return ((LxiMdnsError)err);
        }

        /// <summary>
        /// Does nothing when no record is held; otherwise it frees the element and its handle and
        /// clears the pointer, so a second call is a no-op.
        /// </summary>
        unsafe private static void ReleaseHostName() {
            if (s_hostNameRecord != null) {
                Module1.ReleaseServiceListElement(s_hostNameRecord);
                Module1.delete(s_hostNameRecord);
                s_hostNameRecord = null;
            }
        }

        #endregion

        #region Private Methods (Service Registration)

        /// <summary>
        /// Registers every requested service that has a DNS-SD type under one name on the adapter
        /// whose MAC starts with macAddress; on a conflict in any type all are released and
        /// "desired (2)", "(3)", ... is tried. BadState means the job was cancelled.
        /// </summary>
        unsafe private static LxiMdnsError RegisterLxiServicesImpl(uint macAddressLength, byte[] macAddress,
            LxiMdnsServiceType serviceTypes, string hostName, string resolvedServiceName, string desiredServiceName,
            string instClass, string model, string serialNumber, string firmwareVersion) {
            // Every argument is kept before the adapter lookup, even if that lookup fails, because
            // OnNetworkAddressChanged replays this call from these fields.
            s_macAddressLength = macAddressLength;
            s_macAddress = macAddress;
            s_serviceTypes = serviceTypes;
            s_desiredServiceName = desiredServiceName;
            s_instClass = instClass;
            s_model = model;
            s_serialNumber = serialNumber;
            s_firmwareVersion = firmwareVersion;

            // Services register on the IPv4 interface index of the adapter matched by MAC prefix.
            // With no match, BadInterfaceIndex returns before anything is released.
            NetworkInterface adapter = FindAdapter(macAddressLength, macAddress);
            if (adapter == null) {
                return (LxiMdnsError.BadInterfaceIndex);
            }
            uint interfaceIndex = (uint)adapter.GetIPProperties().GetIPv4Properties().Index;

            // Earlier registrations are freed first, so the list holds only the services of this
            // call.
            ReleaseServices();
            string serviceName = string.IsNullOrEmpty(resolvedServiceName) ? desiredServiceName : resolvedServiceName;
            LxiMdnsError err;
            // As with the host name, the first try uses the resolved name and retries derive from
            // desiredServiceName: a conflicted "Scope 1" becomes "Scope 1 (2)", then "Scope 1
            // (3)". The partial set from a conflicted try is released before the next one, so all
            // types end under one name.
            for (int suffix = 2; ; suffix++) {
                err = RegisterServices(interfaceIndex, serviceTypes, hostName, serviceName);
                if (err != LxiMdnsError.NameConflict) {
                    break;
                }
                ReleaseServices();
                serviceName = string.Format("{0} ({1})", desiredServiceName, suffix);
            }
            // BadState releases everything. Any other outcome, even errors on some types, keeps
            // what registered; the new name and the adapter watch apply only when at least one
            // type registered.
            if (err == LxiMdnsError.BadState) {
                // Cancelled: release what was registered
                ReleaseServices();
            } else if (s_registeredServiceTypes != LxiMdnsServiceType.None) {
                string oldServiceName = s_resolvedServiceName;
                s_resolvedServiceName = serviceName;
                if ((oldServiceName != null) && (oldServiceName != serviceName)) {
                    OnLxiMdnsServiceNameChanged(new LxiMdnsServiceNameChangedEventArgs(serviceName, oldServiceName));
                }
                // From now on the adapter is watched
                s_adapterWasDeleted = false;
                // Both network events go to one handler, which checks the adapter's state itself.
                if (!s_watchingAdapter) {
                    s_watchingAdapter = true;
                    NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                    NetworkChange.NetworkAvailabilityChanged += OnNetworkAddressChanged;
                }
            }
            return (err);
        }

        /// <summary>
        /// Returns the first error of a service that did not register; NameConflict and BadState
        /// end the loop at once.
        /// </summary>
        unsafe private static LxiMdnsError RegisterServices(uint interfaceIndex, LxiMdnsServiceType serviceTypes, string hostName, string serviceName) {
            LxiMdnsError result = LxiMdnsError.NoError;
            // Types are visited in s_dnsSdServiceTypes order, and only those with a DNS-SD type,
            // so Address or ScpiRawControl bits in serviceTypes are ignored here.
            foreach (LxiMdnsServiceType serviceType in s_dnsSdServiceTypes.Where(type => (serviceTypes & type) != 0)) {
                LxiMdnsServiceListElement* service = NewServiceListElement(serviceName, serviceType);
                // The element joins the registered list before the native call, so ReleaseServices
                // frees it whether or not registration succeeds.
                AppendServiceListElement(ref s_firstRegisteredService, ref s_lastRegisteredService, service);

                _DNSServiceRef_t* serviceRef;
                byte[] txtRecord = BuildTxtRecord(serviceType);
                // NoAutoRename makes the responder report NameConflict instead of renaming, which
                // leaves the suffix to RegisterLxiServicesImpl. The SRV target is the claimed host
                // under .local. The port is converted to network order: 5025 is 0x13A1 and on a
                // little-endian host is passed as 0xA113.
                int err = NativeMethods.DNSServiceRegister(&serviceRef, NativeMethods.kDNSServiceFlagsNoAutoRename, interfaceIndex,
                    serviceName, DnsSdType(serviceType), null, hostName + ".local.",
                    (ushort)IPAddress.HostToNetworkOrder((short)ServicePort(serviceType)), (ushort)txtRecord.Length, txtRecord,
                    s_registerServiceReply, service);
                if (err == 0) {
                    service->ServiceRef = serviceRef;
                    Module1.SetFd(service, Module1.DNSServiceRefSockFD(serviceRef));
                    err = WaitForReply(service, ref s_registerLxiServicesStopNow);
                }
                // A success adds the type to s_registeredServiceTypes. NameConflict and BadState
                // abort at once so the caller can retry or cancel. Any other error is kept only if
                // it is the first, and the remaining types are still tried.
                if (err == 0) {
                    s_registeredServiceTypes |= serviceType;
                } else if ((err == (int)LxiMdnsError.NameConflict) || (err == (int)LxiMdnsError.BadState)) {
                    return ((LxiMdnsError)err);
                } else if (result == LxiMdnsError.NoError) {
                    result = (LxiMdnsError)err;
                }
            }
            return (result);
        }

        /// <summary>
        /// Clearing the type set along with the list keeps s_registeredServiceTypes matching what
        /// the list holds.
        /// </summary>
        unsafe private static void ReleaseServices() {
            FreeServiceList(ref s_firstRegisteredService, ref s_lastRegisteredService);
            s_registeredServiceTypes = LxiMdnsServiceType.None;
        }

        /// <summary>
        /// Register callback: the reply's error goes to the element, the name through Module1.RegisterReply.
        /// </summary>
        unsafe private static void RegisterServiceReply(_DNSServiceRef_t* sdRef, uint flags, int errorCode, sbyte* name, sbyte* regtype, sbyte* domain, void* context) {
            // The error is stored before the shared reply handler runs, so WaitForReply's GetError
            // returns this callback's result.
            Module1.SetError((LxiMdnsServiceListElement*)context, errorCode);
            Module1.RegisterReply(sdRef, flags, errorCode, name, regtype, domain, context);
        }

        /// <summary>
        /// Compares only the first macAddressLength bytes; with a length of 3, the first adapter
        /// whose MAC starts with the same three bytes matches. A null macAddress, or a length
        /// longer than either address, matches nothing and gives null. A length of 0 matches the
        /// first adapter listed.
        /// </summary>
        private static NetworkInterface FindAdapter(uint macAddressLength, byte[] macAddress) {
            int length = (int)macAddressLength;
            return (NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(adapter => {
                byte[] physicalAddress = adapter.GetPhysicalAddress().GetAddressBytes();
                return ((macAddress != null) && (length <= macAddress.Length) && (length <= physicalAddress.Length) &&
                    physicalAddress.Take(length).SequenceEqual(macAddress.Take(length)));
            }));
        }

        /// <summary>
        /// Callers pass only members of s_dnsSdServiceTypes; Vxi11 and any other value fall to the
        /// VXI-11 type.
        /// </summary>
        private static string DnsSdType(LxiMdnsServiceType serviceType) {
            switch (serviceType) {
                case LxiMdnsServiceType.Lxi: return ("_lxi._tcp");
                case LxiMdnsServiceType.Http: return ("_http._tcp");
                case LxiMdnsServiceType.ScpiRaw: return ("_scpi-raw._tcp");
                case LxiMdnsServiceType.ScpiTelnet: return ("_scpi-telnet._tcp");
                default: return ("_vxi-11._tcp");
            }
        }

        /// <summary>
        /// Lxi and Http, like any type not listed, use port 80; the SCPI telnet port comes from
        /// s_scpiTelnetPortNumber.
        /// </summary>
        private static int ServicePort(LxiMdnsServiceType serviceType) {
            switch (serviceType) {
                case LxiMdnsServiceType.ScpiRaw: return (5025);
                case LxiMdnsServiceType.ScpiTelnet: return (s_scpiTelnetPortNumber);
                case LxiMdnsServiceType.Vxi11: return (111);
                default: return (80);
            }
        }

        /// <summary>
        /// TXT record: each "key=value" preceded by its length in one byte.
        /// </summary>
        private static byte[] BuildTxtRecord(LxiMdnsServiceType serviceType) {
            // Every service gets the same five fields, and Http also gets path=/.
            List<string> fields = new List<string> { "txtvers=1", "Manufacturer=Agilent Technologies", "Model=" + s_model,
                "SerialNumber=" + s_serialNumber, "FirmwareVersion=" + s_firmwareVersion };
            if (serviceType == LxiMdnsServiceType.Http) {
                fields.Add("path=/");
            }
            List<byte> txtRecord = new List<byte>();
            // Each field is prefixed with its UTF-8 byte count, so "txtvers=1" becomes the byte 9
            // followed by its nine characters, 10 bytes in all.
            foreach (string field in fields) {
                byte[] text = Encoding.UTF8.GetBytes(field);
                txtRecord.Add((byte)text.Length);
                txtRecord.AddRange(text);
            }
            return (txtRecord.ToArray());
        }

        #endregion

        #region Private Methods (LAN connection)

        /// <summary>
        /// When the adapter of the registered services goes away, the registrations are released;
        /// when it is back with an IPv4 address they are registered again at that address, if
        /// EnableLanConnectReregister is set. One change is handled at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void OnNetworkAddressChanged(object sender, EventArgs args) {
            // The adapter counts as present only when it is found, Up and holding an IPv4 unicast
            // address; the first such address is used.
            NetworkInterface adapter = FindAdapter(s_macAddressLength, s_macAddress);
            UnicastIPAddressInformation address = ((adapter == null) || (adapter.OperationalStatus != OperationalStatus.Up)) ? null :
                adapter.GetIPProperties().UnicastAddresses.FirstOrDefault(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork);
            // Only transitions act. Losing the address once releases the host name and services
            // and sets s_adapterWasDeleted; regaining it once clears the flag. Repeated events in
            // the same state do nothing.
            if ((address == null) && !s_adapterWasDeleted) {
                s_adapterWasDeleted = true;
                ReleaseHostName();
                ReleaseServices();
            } else if ((address != null) && s_adapterWasDeleted) {
                s_adapterWasDeleted = false;
                s_adapterIpV4Address = BitConverter.ToUInt32(address.Address.GetAddressBytes(), 0);
                if (s_enableLanConnectReregister) {
                    // Passing the resolved names means the same host and service names are tried
                    // first, now at the adapter's new address.
                    RegisterHostName(s_resolvedHostName, s_desiredHostName, new IPAddress(s_adapterIpV4Address).ToString());
                    RegisterLxiServices(s_macAddressLength, s_macAddress, s_serviceTypes, s_resolvedHostName, s_resolvedServiceName,
                        s_desiredServiceName, s_instClass, s_model, s_serialNumber, s_firmwareVersion);
                }
            }
        }

        #endregion

        #region Private Methods (Service Browsing)

        /// <summary>
        /// Browses each configured type on the configured adapter, then starts the worker that
        /// waits for the replies.
        /// </summary>
        unsafe private static void StartServiceBrowsing() {
            // A previous worker is joined so two workers never poll the lists at once. The join is
            // skipped on the worker itself, which would otherwise wait on its own thread forever.
            if ((s_browseReplyWorkerThread != null) && (s_browseReplyWorkerThread != Thread.CurrentThread)) {
                s_browseReplyWorkerThread.Join();
            }
            // Reset only after the old worker has ended, since that worker exits on seeing the
            // flag.
            s_browseStopNow = false;
            NetworkInterface adapter = FindAdapter(s_browseMacAddressLength, s_browseMacAddress);
            // With no matching adapter, interface index 0 browses on every interface.
            uint interfaceIndex = (adapter == null) ? 0 : (uint)adapter.GetIPProperties().GetIPv4Properties().Index;
            foreach (LxiMdnsServiceType serviceType in s_dnsSdServiceTypes.Where(type => (s_browseServiceTypes & type) != 0)) {
                LxiMdnsServiceListElement* browse = NewServiceListElement(DnsSdType(serviceType), serviceType);
                _DNSServiceRef_t* browseRef;
                // Each type gets its own browse ref. Its socket is kept in the element for the
                // worker's select, and the element is the context from which BrowseReply reads the
                // service type.
                if (NativeMethods.DNSServiceBrowse(&browseRef, 0, interfaceIndex, DnsSdType(serviceType), null, s_browseReply, browse) == 0) {
                    browse->ServiceRef = browseRef;
                    Module1.SetFd(browse, Module1.DNSServiceRefSockFD(browseRef));
                }
                AppendServiceListElement(ref s_firstBrowseService, ref s_lastBrowseService, browse);
            }
            // A background thread does not keep the process alive once Main returns.
            s_browseReplyWorkerThread = new Thread(BrowseReplyWorker);
            s_browseReplyWorkerThread.IsBackground = true;
            s_browseReplyWorkerThread.Start();
        }

        /// <summary>
        /// Waits with select on the browse refs and the refs of the services being resolved, and
        /// hands each reply to its callback, until BrowseStopNow.
        /// </summary>
        unsafe private static void BrowseReplyWorker() {
            fd_set readSet;
            timeval timeout;
            // Each round builds the socket set under the lock and waits up to 100 ms in select
            // without the lock, so other threads can take it, then dispatches under the lock. The
            // timeout bounds how long BrowseStopNow goes unseen.
            while (!BrowseStopNow) {
                readSet.fd_count = 0;
                lock (s_browseLock) {
                    for (LxiMdnsServiceListElement* browse = s_firstBrowseService; browse != null; browse = Module1.GetNext(browse)) {
                        readSet.fd_array[readSet.fd_count++] = (uint)Module1.GetFd(browse);
                    }
                    // Instance sockets are added only while the set holds fewer than 64, the
                    // Winsock fd_set capacity. Instances with a null serviceRef are finished and
                    // skipped.
                    for (LxiMdnsServiceInstance* instance = s_firstServiceInstance; (instance != null) && (readSet.fd_count < 64); instance = instance->next) {
                        if (instance->serviceRef != null) {
                            readSet.fd_array[readSet.fd_count++] = (uint)instance->socketDescriptor;
                        }
                    }
                }
                timeout.tv_sec = 0;
                timeout.tv_usec = 100000;
                // Winsock ignores select's first argument. A timeout returns 0 and an error a
                // negative value, and both start a new round.
                if (Module1.select(0, &readSet, null, null, &timeout) <= 0) {
                    continue;
                }
                lock (s_browseLock) {
                    // A handler may remove itself and so free the browse list: stop at once then
                    LxiMdnsServiceListElement* browse = s_firstBrowseService;
                    while ((browse != null) && !BrowseStopNow) {
                        // next is taken before the call, so the walk does not read the current
                        // element after its callback has run.
                        LxiMdnsServiceListElement* next = Module1.GetNext(browse);
                        if (Module1.__WSAFDIsSet((uint)Module1.GetFd(browse), &readSet) != 0) {
                            // DNSServiceProcessResult reads one reply and runs BrowseReply on this
                            // thread, still under s_browseLock.
                            Module1.DNSServiceProcessResult(browse->ServiceRef);
                        }
                        browse = next;
                    }
                    for (LxiMdnsServiceInstance* instance = s_firstServiceInstance; (instance != null) && !BrowseStopNow; instance = instance->next) {
                        if ((instance->serviceRef != null) && (Module1.__WSAFDIsSet((uint)instance->socketDescriptor, &readSet) != 0)) {
                            // The reply goes to ResolveReply or AddressReply, whichever ref the
                            // instance holds at that point.
                            Module1.DNSServiceProcessResult(instance->serviceRef);
                        }
                    }
                }
            }
            // The services still being resolved go with the worker
            while (s_firstServiceInstance != null) {
                // Each instance's ref and handle are released before its native memory is deleted,
                // and the list ends empty.
                LxiMdnsServiceInstance* instance = s_firstServiceInstance;
                s_firstServiceInstance = instance->next;
                ReleaseServiceInstance(instance);
                Module1.delete(instance);
            }
            s_lastServiceInstance = null;
        }

        /// <summary>
        /// A service came: resolve it. A service went: raise LxiMdnsServiceChanged with Added false.
        /// </summary>
        unsafe private static void BrowseReply(_DNSServiceRef_t* sdRef, uint flags, uint interfaceIndex, int errorCode, sbyte* serviceName, sbyte* regtype, sbyte* replyDomain, void* context) {
            // At first the service holds only name, type and domain; the type comes from the
            // browse element passed as context.
            LxiMdnsService service = new LxiMdnsService();
            service.ServiceName = new string(serviceName);
            service.ServiceType = Module1.GetServiceType((LxiMdnsServiceListElement*)context);
            service.Domain = new string(replyDomain);
            // An error, or a reply without the Add flag, is reported at once as a removal, with no
            // resolve.
            if ((errorCode != 0) || ((flags & NativeMethods.kDNSServiceFlagsAdd) == 0)) {
                OnLxiMdnsServiceChanged(new LxiMdnsServiceChangedEventArgs(false, (int)interfaceIndex, (LxiMdnsError)errorCode, service));
                return;
            }
            // The instance lives in native memory because it is the callback context. The GCHandle
            // keeps the managed service reachable until ReleaseServiceInstance frees it.
            LxiMdnsServiceInstance* instance = (LxiMdnsServiceInstance*)Module1.@new((uint)sizeof(LxiMdnsServiceInstance));
            instance->next = null;
            instance->interfaceIndex = interfaceIndex;
            instance->service = GCHandle.ToIntPtr(GCHandle.Alloc(service));
            _DNSServiceRef_t* resolveRef = null;
            // The resolve ref replies to ResolveReply with the instance as context.
            NativeMethods.DNSServiceResolve(&resolveRef, 0, interfaceIndex, serviceName, regtype, replyDomain, s_resolveReply, instance);
            instance->serviceRef = resolveRef;
            GatherServiceDetails(instance);
        }

        /// <summary>
        /// The service's host, port and TXT record are known: ask for the host's IPv4 address.
        /// </summary>
        unsafe private static void ResolveReply(_DNSServiceRef_t* sdRef, uint flags, uint interfaceIndex, int errorCode, sbyte* fullname, sbyte* hosttarget,
            ushort port, ushort txtLen, byte* txtRecord, void* context) {
            LxiMdnsServiceInstance* instance = (LxiMdnsServiceInstance*)context;
            LxiMdnsService service = (LxiMdnsService)GCHandle.FromIntPtr(instance->service).Target;
            // The port arrives in network order; 0x5000 read on a little-endian host becomes 80.
            service.Port = (ushort)IPAddress.NetworkToHostOrder((short)port);
            service.FullDnsName = new string(fullname);
            service.HostName = new string(hosttarget);
            // Each TXT entry is a length byte followed by that many bytes, so at skips the length
            // plus one. With "txtvers=1" and "path=/", at goes 0 then 10, and ends at 17 when
            // txtLen is 17. Math.Min trims a length that would run past txtLen.
            for (int at = 0; at < txtLen; at += txtRecord[at] + 1) {
                string field = Encoding.UTF8.GetString(txtRecord + at + 1, Math.Min(txtRecord[at], txtLen - at - 1));
                // Text up to the first '=' is the name and the rest is the value; a field without
                // '=' gets a null value.
                int equals = field.IndexOf('=');
                service.TxtFields.Add((equals < 0) ? new LxiMdnsTxtField(field, null) :
                    new LxiMdnsTxtField(field.Substring(0, equals), field.Substring(equals + 1)));
            }
            // The address query replaces the resolve. The resolve ref is deallocated, and the
            // instance now holds the query ref and its socket, so the worker waits on that socket
            // next.
            _DNSServiceRef_t* queryRef;
            NativeMethods.DNSServiceQueryRecord(&queryRef, 0, interfaceIndex, hosttarget, NativeMethods.kDNSServiceType_A,
                NativeMethods.kDNSServiceClass_IN, s_addressReply, instance);
            Module1.DNSServiceRefDeallocate(sdRef);
            instance->serviceRef = queryRef;
            instance->socketDescriptor = Module1.DNSServiceRefSockFD(queryRef);
        }

        /// <summary>
        /// The host's address is known: the service is complete, so LxiMdnsServiceChanged is raised.
        /// </summary>
        unsafe private static void AddressReply(_DNSServiceRef_t* sdRef, uint flags, uint interfaceIndex, int errorCode, sbyte* fullname, ushort rrtype,
            ushort rrclass, ushort rdlen, byte* rdata, uint ttl, void* context) {
            LxiMdnsServiceInstance* instance = (LxiMdnsServiceInstance*)context;
            LxiMdnsService service = (LxiMdnsService)GCHandle.FromIntPtr(instance->service).Target;
            // Only a 4-byte A record is read. Its network-order bytes are taken as a native uint,
            // which IPAddress turns back into dotted text as in OnNetworkAddressChanged; other
            // lengths leave HostIpAddress unset.
            if (rdlen == 4) {
                service.HostIpAddress = new IPAddress(*(uint*)rdata).ToString();
            }
            // Only the ref and the handle are freed, so interfaceIndex is still readable
            // afterwards. The null serviceRef makes the worker skip this instance from then on.
            ReleaseServiceInstance(instance);
            OnLxiMdnsServiceChanged(new LxiMdnsServiceChangedEventArgs(true, (int)instance->interfaceIndex, (LxiMdnsError)errorCode, service));
        }

        /// <summary>
        /// The serviceRef check makes a second call do nothing, and the GCHandle is freed together
        /// with the ref.
        /// </summary>
        unsafe private static void ReleaseServiceInstance(LxiMdnsServiceInstance* instance) {
            if (instance->serviceRef != null) {
                Module1.DNSServiceRefDeallocate(instance->serviceRef);
                GCHandle.FromIntPtr(instance->service).Free();
                instance->serviceRef = null;
            }
        }

        #endregion

        #region Private Methods (Native lists)

        /// <summary>
        /// The element is allocated natively and initialized, then given name as NUL-terminated
        /// UTF-8; fixed pins the bytes only for SetName.
        /// </summary>
        unsafe private static LxiMdnsServiceListElement* NewServiceListElement(string name, LxiMdnsServiceType serviceType) {
            LxiMdnsServiceListElement* element = Module1.InitializeServiceListElement(
                (LxiMdnsServiceListElement*)Module1.@new((uint)sizeof(LxiMdnsServiceListElement)));
            fixed (byte* text = Encoding.UTF8.GetBytes(name + "\0")) {
                Module1.SetName(element, (sbyte*)text);
            }
            Module1.SetServiceType(element, serviceType);
            return (element);
        }

        /// <summary>
        /// Tail append: an empty list takes the element as first, otherwise it is linked after
        /// last; either way last ends at the new element.
        /// </summary>
        unsafe private static void AppendServiceListElement(ref LxiMdnsServiceListElement* first, ref LxiMdnsServiceListElement* last,
            LxiMdnsServiceListElement* element) {
            if (first == null) {
                first = element;
            } else {
                Module1.SetNext(last, element);
            }
            last = element;
        }

        /// <summary>
        /// Releases every element of a list with its handle, and empties the list.
        /// </summary>
        unsafe private static void FreeServiceList(ref LxiMdnsServiceListElement* first, ref LxiMdnsServiceListElement* last) {
            // The list is released from its head, and both ends are cleared even when the list was
            // already empty.
            if (first != null) {
                Module1.ReleaseServiceListElement(first);
                Module1.delete(first);
            }
            first = null;
            last = null;
        }

        /// <summary>
        /// Waits with select, a tenth of a second at a time, for the element's first reply and
        /// hands it to its callback. Returns the reply's error, or BadState once stopNow is set.
        /// </summary>
        unsafe private static int WaitForReply(LxiMdnsServiceListElement* element, ref bool stopNow) {
            fd_set readSet;
            timeval timeout;
            // Each pass rebuilds the one-socket set, since select overwrites it, and waits at most
            // 100 ms, so a set stopNow is seen within about a tenth of a second.
            while (!stopNow) {
                readSet.fd_count = 1;
                readSet.fd_array[0] = (uint)Module1.GetFd(element);
                timeout.tv_sec = 0;
                timeout.tv_usec = 100000;
                if ((Module1.select(0, &readSet, null, null, &timeout) > 0) &&
                    (Module1.__WSAFDIsSet((uint)Module1.GetFd(element), &readSet) != 0)) {
                    // A transport error from DNSServiceProcessResult wins; otherwise the code the
                    // callback stored in the element is returned.
                    int err = Module1.DNSServiceProcessResult(element->ServiceRef);
                    return ((err != 0) ? err : Module1.GetError(element));
                }
            }
            // Reached only once stopNow is set, so callers treat BadState as cancellation.
            return ((int)LxiMdnsError.BadState);
        }

        #endregion
    }
}
