using System;
using System.Collections.Generic;
using System.Threading;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// These values mirror the DNS-SD error codes, so native results can be cast straight to this
    /// enum. Any value not listed here still fits in the underlying int.
    /// </summary>
    public enum LxiMdnsError
    {
        BadTime = -65559,
        DoubleNAT = -65558,
        NATTraversal = -65557,
        NoSuchKey = -65556,
        NoAuth = -65555,
        NoSuchRecord = -65554,
        Refused = -65553,
        BadInterfaceIndex = -65552,
        Incompatible = -65551,
        Firewall = -65550,
        Invalid = -65549,
        NameConflict = -65548,
        AlreadyRegistered = -65547,
        NotInitialized = -65545,
        Unsupported = -65544,
        BadFlags = -65543,
        BadState = -65542,
        BadReference = -65541,
        BadParam = -65540,
        NoMemory = -65539,
        NoSuchName = -65538,
        NoError = 0,
        Unknown = -65537,
    }

    /// <summary>
    /// Bit flags, so several service types can be combined in one value; None means no services.
    /// </summary>
    [Flags]
    public enum LxiMdnsServiceType
    {
        ScpiRawControl = 0x40,
        Vxi11 = 0x20,
        ScpiTelnet = 0x10,
        ScpiRaw = 0x8,
        Http = 0x4,
        Lxi = 0x2,
        None = 0,
        /// <summary>
        /// Address is the lowest bit.
        /// </summary>
        Address = 0x1
    }

    public partial class LxiMdnsAdaptor
    {
        #region Member Variables

        /// <summary>
        /// Native linked lists of browse, instance and registration records. Each list is tracked
        /// by a first and a last pointer, and the two must be kept consistent.
        /// </summary>
        unsafe private static LxiMdnsServiceListElement* s_firstBrowseService;
        unsafe private static LxiMdnsServiceListElement* s_lastBrowseService;
        unsafe private static LxiMdnsServiceInstance* s_firstServiceInstance;
        unsafe private static LxiMdnsServiceInstance* s_lastServiceInstance;
        unsafe private static LxiMdnsServiceListElement* s_firstRegisteredService;
        unsafe private static LxiMdnsServiceListElement* s_lastRegisteredService;

        private static EventHandler<LxiMdnsServiceChangedEventArgs> s_lxiMdnsServiceChanged;
        private static EventHandler<LxiMdnsHostNameChangedEventArgs> s_lxiMdnsHostNameChanged;
        private static EventHandler<LxiMdnsServiceNameChangedEventArgs> s_lxiMdnsServiceNameChanged;

        private static LxiMdnsServiceType s_browseServiceTypes = LxiMdnsServiceType.None;
        private static uint s_browseMacAddressLength;
        private static byte[] s_browseMacAddress;
        private static bool s_browseStopNow;
        private static Thread s_browseReplyWorkerThread;

        /// <summary>
        /// Each busy flag is only tested and set while holding its matching lock object. This
        /// allows at most one host name job and one service job at a time.
        /// </summary>
        private static bool s_registerLxiServicesIsBusy;
        /// <summary>
        /// The StopNow flags are written without a lock and polled by the running job to end it
        /// early.
        /// </summary>
        private static bool s_registerLxiServicesStopNow;

        private static UInt32 s_adapterIpV4Address;
        private static UInt32 s_macAddressLength;
        private static byte[] s_macAddress;

        private static LxiMdnsServiceType s_serviceTypes;
        private static string s_resolvedServiceName;
        private static string s_desiredServiceName;

        private static string s_instClass;
        private static string s_model;
        private static string s_serialNumber;
        private static string s_firmwareVersion;

        private static bool s_adapterWasDeleted;
        /// <summary>
        /// 5024 is the default; it can be changed through ScpiTelnetPortNumber.
        /// </summary>
        private static int s_scpiTelnetPortNumber = 5024;
        private static bool s_enableLanConnectReregister = true;
        private static LxiMdnsServiceType s_registeredServiceTypes;

        private static bool s_registerHostNameIsBusy;
        private static bool s_registerHostNameStopNow;

        private static string s_resolvedHostName;
        private static string s_desiredHostName;
        private static string s_hostIpAddress;

        private static object s_registerHostNameLock = new object();
        private static object s_registerLxiServicesLock = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Private constructor; everything is static, so no instances are created.
        /// </summary>
        LxiMdnsAdaptor() {  }

        #endregion

        #region Public Methods and Properties (Host Name resolution)

        /// <summary>
        /// WorkerThread for RegisterHostName...
        /// </summary>
        /// <param name="state"></param>
        internal static void RegisterHostNameWorker(Object state) {
            // This runs on a thread pool thread. The busy flag was already set by
            // RegisterHostNameAsync before the item was queued.
            LxiMdnsRegisterHostNameParameters registrationParameters = (LxiMdnsRegisterHostNameParameters)state;

            // Do mDNS stuff
            LxiMdnsError err = RegisterHostNameImpl(registrationParameters.ResolvedHostName, registrationParameters.DesiredHostName, registrationParameters.IpAddress);

            // Call event handler if RegisterHostNameComplete != null
            if (RegisterHostNameComplete != null) {
                // The name actually claimed is read back from the static state that
                // RegisterHostNameImpl updates.
                RegisterHostNameComplete(null, new RegisterHostNameCompleteEventArgs(s_resolvedHostName, err));
            }

            // Unlock
            Monitor.Enter(s_registerHostNameLock);
            s_registerHostNameIsBusy = false;
            Monitor.Exit(s_registerHostNameLock);
        }

        public static EventHandler<RegisterHostNameCompleteEventArgs> RegisterHostNameComplete;

        #endregion

        #region Public Methods and Properties (Service Registration)

        /// <summary>
        /// WorkerThread for RegisterLxiServices...
        /// </summary>
        /// <param name="state"></param>
        internal static void RegisterLxiServicesWorker(Object state) {
            // Same pattern as RegisterHostNameWorker. RegisterLxiServicesAsync set the busy flag
            // before queueing this item.
            LxiMdnsRegisterLxiServicesParameters registrationParameters = (LxiMdnsRegisterLxiServicesParameters) state;

            // Do mDNS stuff
            LxiMdnsError err = RegisterLxiServicesImpl(registrationParameters.MacAddressLength, registrationParameters.MacAddress,
                                    registrationParameters.ServiceTypes, registrationParameters.HostName,
                                    registrationParameters.ResolvedServiceName, registrationParameters.DesiredServiceName,
                                    registrationParameters.InstClass, registrationParameters.Model,
                                    registrationParameters.SerialNumber, registrationParameters.FirmwareVersion);

            // Call event handler if RegisterLxiServicesComplete != null
            if (RegisterLxiServicesComplete != null) {
                // Registered types and the resolved name come from static state, not from the
                // request parameters.
                RegisterLxiServicesComplete(null, new RegisterLxiServicesCompleteEventArgs(s_resolvedServiceName, s_registeredServiceTypes, err));
            }

            // Unlock
            Monitor.Enter(s_registerLxiServicesLock);
            s_registerLxiServicesIsBusy = false;
            Monitor.Exit(s_registerLxiServicesLock);
        }
        public static EventHandler<RegisterLxiServicesCompleteEventArgs> RegisterLxiServicesComplete;

        #endregion

        #region Public Methods and Properties (Service Browsing)

        internal static bool BrowseStopNow { get { return(s_browseStopNow);} }

        /// <summary>
        /// Stores the socket of the service reference, then appends the instance to the end of the
        /// static instance list.
        /// </summary>
        unsafe internal static void GatherServiceDetails(LxiMdnsServiceInstance* serviceInstance) {
            // Calculate the socket descriptor stored inside the DNSServiceRef
            serviceInstance->socketDescriptor = Module1.DNSServiceRefSockFD(serviceInstance->serviceRef);

            // Add this service instance to the list of service instances
            if (s_firstServiceInstance == null) {
                s_firstServiceInstance = serviceInstance;
            }
            if (s_lastServiceInstance == null) {
                s_lastServiceInstance = serviceInstance;
            } else {
                // The tail is linked to the new node before the tail pointer moves to it, so the
                // list is never broken.
                s_lastServiceInstance->next = serviceInstance;
                s_lastServiceInstance = serviceInstance;
            }
        }
        public static int ScpiTelnetPortNumber {
            get { return (s_scpiTelnetPortNumber); }
            set { s_scpiTelnetPortNumber = value; }
        }
        public static bool EnableLanConnectReregister {
            get { return (s_enableLanConnectReregister); }
            set { s_enableLanConnectReregister = value; }
        }
        public static string ResolvedHostName { get { return (s_resolvedHostName); } }
        public static string ResolvedServiceName { get { return (s_resolvedServiceName); } }
        public static LxiMdnsServiceType RegisteredServices { get { return (s_registeredServiceTypes); } }
        /// <summary>
        /// Returns null if either input is null. The result is at most 15 characters whenever the
        /// serial is long enough to need trimming.
        /// </summary>
        public static string BuildLxiDefaultHostName(string model, string serialNumber)  {
            // NOTE:  Default host names are of the form:  "A-mod-sssssssss"
            const int MAX_HOST_NAME_LENGTH = 15;
            const int MAX_DB_MODEL_LEN = 9;
            string hostName;
            if ((model == null) || (serialNumber == null)) {
                return (null);
            }
            string tmpModel = model;
            // The model is capped at 9 characters, so the prefix "A-" + model + "-" is at most 12
            // characters. This always leaves at least 3 characters for the serial.
            if (model.Length > MAX_DB_MODEL_LEN) {
                tmpModel = model.Substring(0, MAX_DB_MODEL_LEN);
            }
            string fixedParts = string.Format("A-{0}-", tmpModel);

            // If the serial number is longer than what is available in the Host Name, then
            //  cut off the least significant digits
            int prefixLength = fixedParts.Length;
            // Example: model "34461A" gives the prefix "A-34461A-" (9 chars), leaving 6. The
            // serial "MY12345678" (10 chars) gives extraChars 4.
            int availableSerialDigits = MAX_HOST_NAME_LENGTH - prefixLength;
            int extraChars = serialNumber.Length - availableSerialDigits;
            string tmpSerial = serialNumber;
            if (extraChars > 0) {
                // This drops the leading characters and keeps the last ones. In the example that
                // keeps "345678", giving "A-34461A-345678", which is exactly 15 characters.
                tmpSerial = serialNumber.Substring(extraChars);
            }

            // Build the hostname
            hostName = string.Format("{0}{1}", fixedParts, tmpSerial);

            // Return the hostname value
            return (hostName);
        }
        /// <summary>
        /// Returns null if any input is null. Only the serial is trimmed; the model and class are
        /// used at full length.
        /// </summary>
        public static string BuildLxiDefaultServiceName(string instClass, string model, string serialNumber)  {
            // NOTE:  Default service names are of the form:  "Agilent mmmmmmmm cccccccc - sssssssssssssssssssssssssssssssssssssssssss"

            string serviceName;
            if ((instClass == null) || (model == null) || (serialNumber == null)) {
                return (null);
            }

            // Write fixed parts
            string fixedParts = string.Format("Agilent {0} {1} - ", model, instClass);

            // If the serial number is longer than what is available in the Service Name, then
            //  cut off the least significant digits
            int prefixLength = fixedParts.Length;
            // 63 is the DNS limit for a single label, which is the service instance name here.
            int maxServiceNameLength = 63;
            // Example: model "34461A" and class "DMM" give a prefix "Agilent 34461A DMM - " of 21
            // chars, leaving 42 for the serial.
            int availableSerialDigits = maxServiceNameLength - prefixLength;
            int extraChars = serialNumber.Length - availableSerialDigits;

            string tmpSerial = serialNumber;
            if (extraChars > 0) {
                // As with host names, the leading characters are removed so that the end of the
                // serial is kept.
                tmpSerial = serialNumber.Substring(extraChars);
            }

            // Build the service name
            serviceName = string.Format("{0}{1}", fixedParts, tmpSerial);

            // Return the service name value
            return (serviceName);
        }
        /// <summary>
        /// Synchronous variant. It runs the registration on the calling thread and still raises
        /// RegisterHostNameComplete before returning.
        /// </summary>
        public static LxiMdnsError RegisterHostName(string resolvedHostName, string desiredHostName, string ipAddress) {
            // This method registers a host name using mDNS.
            // NOTE:  LAN Configuration Initialize must be called before
            //  this method can be called.

            // The actual host name used is returned via this method.  If the desired host name
            // is already taken by another host, then this method appends '-2' to the desried host name.

            LxiMdnsError err;
            bool okToRegister = false;

            // Lock
            Monitor.Enter(s_registerHostNameLock);
            if (!s_registerHostNameIsBusy) {
                okToRegister = true;
                s_registerHostNameIsBusy = true;
                s_registerHostNameStopNow = false;
            }
            Monitor.Exit(s_registerHostNameLock);

            // When a job is already running, the call returns Refused and does not wait for that
            // job.
            if (!okToRegister) {
                // Abort...We're already busy
                return (LxiMdnsError.Refused);
            }

            try {
                // Do the synchronous version of this method
                err = RegisterHostNameImpl(resolvedHostName, desiredHostName, ipAddress);

                // Call event handler if RegisterHostNameComplete != null
                if (RegisterHostNameComplete != null) {
                    RegisterHostNameComplete(null, new RegisterHostNameCompleteEventArgs(s_resolvedHostName, err));
                }
            } finally {
                // Unlock
                Monitor.Enter(s_registerHostNameLock);
                s_registerHostNameIsBusy = false;
                Monitor.Exit(s_registerHostNameLock);
            }

            return(err);
        }
        /// <summary>
        /// Returns as soon as the work is queued. NoError here only means the request was accepted;
        /// the real result comes in RegisterHostNameComplete.
        /// </summary>
        public static LxiMdnsError RegisterHostNameAsync( string resolvedHostName, string desiredHostName, string ipAddress) {
            // This method registers a host name using mDNS.
            // NOTE:  LAN Configuration Initialize must be called before
            //  this method can be called.

            // The actual host name used is returned via this method.  If the desired host name
            // is already taken by another host, then this method appends '-2' to the desried host name.

            //  The return code and new name are available by placing a breakpoint inside
            //  the RegisterHostNameComplete event handler...and using the 'args' variable to 
            //  access their values.

            // ADDITIONAL NOTE:  To be safe, don't call this method again until the RegisterHostNameComplete
            //  event handler is called.

            // Has the service registration already been started?
            LxiMdnsError err = LxiMdnsError.Refused;
            Monitor.Enter(s_registerHostNameLock);
            // Refused is the result when a job is already running, because err keeps its initial
            // value.
            if (!s_registerHostNameIsBusy) {
                // Registration job is not in progress...Allow a new request
                s_registerHostNameIsBusy = true;
                s_registerHostNameStopNow = false;
                try {
                    // The item is queued while the lock is still held, so the busy flag is already
                    // set before the worker can run.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(RegisterHostNameWorker),
                        new LxiMdnsRegisterHostNameParameters(resolvedHostName, desiredHostName, ipAddress));

                    // We have created the thread, so assume no error
                    err = LxiMdnsError.NoError;
                } catch (Exception) {
                    // Any failure to queue the work item is reported as NoMemory.
                    err = LxiMdnsError.NoMemory;
                }
            }
            Monitor.Exit(s_registerHostNameLock);
            return(err);
        }

        /// <summary>
        /// Read without the lock, so the value can already be out of date when the caller looks at
        /// it.
        /// </summary>
        public static bool RegisterHostNameIsBusy { get { return(s_registerHostNameIsBusy); } }

        /// <summary>
        /// Requests a stop, then polls every 100 ms for up to 10 s. It returns Refused if the job
        /// is still busy after that, or NoError once it has finished. If nothing is running it
        /// returns NoError at once.
        /// </summary>
        public static LxiMdnsError RegisterHostNameAsyncCancel() {
            int msTimeout =  10000;
            s_registerHostNameStopNow = true;
            while (s_registerHostNameIsBusy && (msTimeout > 0)) {
                Thread.Sleep(100);
                msTimeout -= 100;
            }
            if (s_registerHostNameIsBusy) {
                return (LxiMdnsError.Refused);
            }
            return (LxiMdnsError.NoError);
        }
        /// <summary>
        /// Synchronous service registration. It has the same locking and event order as
        /// RegisterHostName, but uses the separate services lock, so a host name job and a service
        /// job can run at the same time.
        /// </summary>
        public static LxiMdnsError RegisterLxiServices(uint macAddressLength, byte[] macAddress, 
            LxiMdnsServiceType serviceTypes, string hostName, string resolvedServiceName, string desiredServiceName, 
            string instClass, string model, string serialNumber, string firmwareVersion)  {

            // This method registers one or more of the  LXI services using mDNS.

            // The service names are automatically constructed to be unique.
            // Use ResolvedHostName and ResolvedServiceName properties to access them.

            // Also use RegisteredServices property to determine which services were successfully registered

            // NOTE:  LAN Configuration Initialize must be called before
            //  this method can be called.
            bool okToRegister = false;
            LxiMdnsError err;

            // Lock
            Monitor.Enter(s_registerLxiServicesLock);
            if (!s_registerLxiServicesIsBusy) {
                okToRegister = true;
                s_registerLxiServicesIsBusy = true;
                s_registerLxiServicesStopNow = false;
            }
            Monitor.Exit(s_registerLxiServicesLock);

            // Busy with an earlier request, so this one is refused without waiting.
            if (!okToRegister) {
                // Abort...We're already busy
                return (LxiMdnsError.Refused);
            }

            try {
                // Do the synchronous version of this method
                err = RegisterLxiServicesImpl( macAddressLength, macAddress, serviceTypes, hostName, resolvedServiceName,
                    desiredServiceName, instClass, model, serialNumber, firmwareVersion);

                // Call event handler if RegisterLxiServicesComplete != null
                if (RegisterLxiServicesComplete != null) {
                    // Values are read after registration, so they hold the services that actually
                    // registered and the name actually claimed.
                    RegisterLxiServicesComplete(null, 
                        new RegisterLxiServicesCompleteEventArgs(s_resolvedServiceName, s_registeredServiceTypes, err));
                }
            } finally {
                // Unlock
                Monitor.Enter(s_registerLxiServicesLock);
                s_registerLxiServicesIsBusy = false;
                Monitor.Exit(s_registerLxiServicesLock);
            }

            return (err);
        }
        /// <summary>
        /// Queues RegisterLxiServicesWorker and returns. NoError means only that the work was
        /// queued; the outcome comes in RegisterLxiServicesComplete.
        /// </summary>
        public static LxiMdnsError RegisterLxiServicesAsync(uint macAddressLength, byte[] macAddress,
            LxiMdnsServiceType serviceTypes, string hostName, string resolvedServiceName, string desiredServiceName,
            string instClass, string model, string serialNumber, string firmwareVersion)  {

            // This method registers one or more of the  LXI services using mDNS.

            // The service names are automatically constructed to be unique.
            // Use ResolvedHostName and ResolvedServiceName properties to access them

            // Also use RegisteredServices property to determine which services were successfully registered

            // The return code and new names are available by placing a breakpoint inside
            //  the RegisterLxiServicesComplete event handler...and using the 'args' variable to 
            //  access their values.

            // ADDITIONAL NOTE:  To be safe, don't call this method again until the RegisterLxiServicesComplete
            //  event handler is called.


            // Has the service registration already been started?
            LxiMdnsError err = LxiMdnsError.Refused;
            Monitor.Enter(s_registerLxiServicesLock);
            if (!s_registerLxiServicesIsBusy) {
                // Registration job is not in progress...Allow a new request
                s_registerLxiServicesIsBusy = true;
                s_registerLxiServicesStopNow = false;
                try
                {
                    // Queued while holding the lock after the busy flag has been set, so a
                    // concurrent caller cannot start a second job.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(RegisterLxiServicesWorker),
                        new LxiMdnsRegisterLxiServicesParameters(macAddressLength, macAddress, serviceTypes,
                        hostName, resolvedServiceName, desiredServiceName, instClass, model, serialNumber,
                        firmwareVersion));

                    // We have created the thread, so assume no error
                    err = LxiMdnsError.NoError;
                }
                catch (Exception) {
                    err = LxiMdnsError.NoMemory;
                }
            }
            Monitor.Exit(s_registerLxiServicesLock);
            return(err);
        }
        public static bool RegisterLxiServicesIsBusy { get { return(s_registerLxiServicesIsBusy); } }

        /// <summary>
        /// Same stop handshake as RegisterHostNameAsyncCancel: at most 10 s, polling every 100 ms.
        /// </summary>
        public static LxiMdnsError RegisterLxiServicesAsyncCancel() {
            int msTimeout =  10000;
            s_registerLxiServicesStopNow = true;
            while (s_registerLxiServicesIsBusy && (msTimeout > 0)) {
                Thread.Sleep(100);
                msTimeout -= 100;
            }
            if (s_registerLxiServicesIsBusy) {
                return (LxiMdnsError.Refused);
            }
            return (LxiMdnsError.NoError);
        }

        #endregion

        #region Public Methods and Properties (Service Monitoring)

        /// <summary>
        /// Only stores the browse settings. Nothing here starts or restarts browsing.
        /// </summary>
        public static void ConfigureServiceMonitoring(uint macAddressLength, byte[] macAddress, LxiMdnsServiceType serviceTypes) {
            s_browseMacAddressLength = macAddressLength;
            s_browseMacAddress = macAddress;
            s_browseServiceTypes = serviceTypes;
        }

        /// <summary>
        /// Custom accessors let removing the last handler shut down browsing.
        /// </summary>
        unsafe public static event EventHandler<LxiMdnsServiceChangedEventArgs> LxiMdnsServiceChanged {
            add {
                bool firstHandler = (s_lxiMdnsServiceChanged == null);
                s_lxiMdnsServiceChanged = (EventHandler<LxiMdnsServiceChangedEventArgs>)
                    Delegate.Combine(s_lxiMdnsServiceChanged, value);
                // The first handler starts browsing with what ConfigureServiceMonitoring stored
                if (firstHandler) {
                    StartServiceBrowsing();
                }
            }
            remove {
                s_lxiMdnsServiceChanged = (EventHandler<LxiMdnsServiceChangedEventArgs>)
                    Delegate.Remove(s_lxiMdnsServiceChanged, value);
                // With no subscribers left, browsing is told to stop and the browse list is freed.
                // The head and tail pointers are then reset so the list reads as empty again.
                if (s_lxiMdnsServiceChanged == null) {
                    // Stop looking for new services
                    s_browseStopNow = true;

                    // Cancel any active service query activities
                    Monitor.Enter(s_browseLock);
                    if (s_firstBrowseService != null) {
                        FreeServiceList(ref s_firstBrowseService, ref s_lastBrowseService);
                        s_firstBrowseService = null;
                        s_lastBrowseService = null;
                    }
                    Monitor.Exit(s_browseLock);
                }
            }
        }
        /// <summary>
        /// Public raise helper; it passes the caller's sender through. The On methods below always
        /// use null as the sender.
        /// </summary>
        public static void raise_LxiMdnsServiceChanged(object sender, LxiMdnsServiceChangedEventArgs args) {
            if (s_lxiMdnsServiceChanged != null) {
                s_lxiMdnsServiceChanged(sender, args);
            }
        }

        public static event EventHandler<LxiMdnsHostNameChangedEventArgs> LxiMdnsHostNameChanged {
            add {
                s_lxiMdnsHostNameChanged = (EventHandler<LxiMdnsHostNameChangedEventArgs>)
                    Delegate.Combine(s_lxiMdnsHostNameChanged, value);
            }
            remove {
                s_lxiMdnsHostNameChanged = (EventHandler<LxiMdnsHostNameChangedEventArgs>)
                    Delegate.Remove(s_lxiMdnsHostNameChanged, value);
            }
        }
        internal static void raise_LxiMdnsHostNameChanged(object sender, LxiMdnsHostNameChangedEventArgs args) {
            if (s_lxiMdnsHostNameChanged != null) {
                s_lxiMdnsHostNameChanged(sender, args);
            }
        }

        public static event EventHandler<LxiMdnsServiceNameChangedEventArgs> LxiMdnsServiceNameChanged {
            add {
                s_lxiMdnsServiceNameChanged = (EventHandler<LxiMdnsServiceNameChangedEventArgs>)
                    Delegate.Combine(s_lxiMdnsServiceNameChanged, value);
            }
            remove {
                s_lxiMdnsServiceNameChanged = (EventHandler<LxiMdnsServiceNameChangedEventArgs>)
                    Delegate.Remove(s_lxiMdnsServiceNameChanged, value);
            }
        }
        internal static void raise_LxiMdnsServiceNameChanged(object sender, LxiMdnsServiceNameChangedEventArgs args) {
            if (s_lxiMdnsServiceNameChanged != null) {
                s_lxiMdnsServiceNameChanged(sender, args);
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Handlers run on the calling thread. A handler that throws propagates the exception to
        /// the caller.
        /// </summary>
        internal static void OnLxiMdnsServiceChanged(LxiMdnsServiceChangedEventArgs args) {
            if (s_lxiMdnsServiceChanged != null) {
                s_lxiMdnsServiceChanged(null, args);
            }
        }
        internal static void OnLxiMdnsServiceNameChanged(LxiMdnsServiceNameChangedEventArgs args) {
            if (s_lxiMdnsServiceNameChanged != null) {
                s_lxiMdnsServiceNameChanged(null, args);
            }
        }
        internal static void OnLxiMdnsHostNameChanged(LxiMdnsHostNameChangedEventArgs args) {
            if (s_lxiMdnsHostNameChanged != null) {
                s_lxiMdnsHostNameChanged(null, args);
            }
        }
        #endregion

    }
}
