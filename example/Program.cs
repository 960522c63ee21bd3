/*
 * Runs a command-line demo of the adaptor. It builds the default host and service names from
 * model, serial and class, and claims the host name at the given IPv4 address. It then advertises
 * five LXI service types on the first up adapter with a nonzero MAC, and browses those same types
 * for three seconds, printing each service found or lost. Each later step uses the name the
 * earlier step resolved.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Agilent.TMFramework.Connectivity;

/// <summary>
/// Plays the instrument: claims its host name, advertises its LXI services, then watches the
/// same service types on the LAN for a few seconds.
/// Usage: LxiInstrumentExample.exe model serial instClass ipv4Address
/// </summary>
internal static class Program
{
    private static int Main(string[] args) {
        // A wrong argument count prints the usage and exits with code 2.
        if (args.Length != 4) {
            Console.Error.WriteLine("usage: LxiInstrumentExample.exe model serial instClass ipv4Address");
            return (2);
        }
        string model = args[0], serial = args[1], instClass = args[2], ipAddress = args[3];

        string hostName = LxiMdnsAdaptor.BuildLxiDefaultHostName(model, serial);
        string serviceName = LxiMdnsAdaptor.BuildLxiDefaultServiceName(instClass, model, serial);
        Console.WriteLine("default host name:    {0}", hostName);
        Console.WriteLine("default service name: {0}", serviceName);

        // A null resolved name makes the default host name the first one tried.
        LxiMdnsError err = LxiMdnsAdaptor.RegisterHostName(null, hostName, ipAddress);
        Console.WriteLine("RegisterHostName:     {0}, host name {1}", err, LxiMdnsAdaptor.ResolvedHostName);

        // First throws if no adapter is up with a nonzero MAC, so the demo needs such an adapter.
        NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().First(
            nic => nic.OperationalStatus == OperationalStatus.Up && nic.GetPhysicalAddress().GetAddressBytes().Any(b => b != 0));
        byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
        LxiMdnsServiceType services = LxiMdnsServiceType.Lxi | LxiMdnsServiceType.Http | LxiMdnsServiceType.ScpiRaw |
            LxiMdnsServiceType.ScpiTelnet | LxiMdnsServiceType.Vxi11;
        // Passing the full MAC length makes the adapter match exact, and the resolved host name
        // becomes the target of every service.
        err = LxiMdnsAdaptor.RegisterLxiServices((uint)mac.Length, mac, services, LxiMdnsAdaptor.ResolvedHostName, null,
            serviceName, instClass, model, serial, "1.0.0");
        Console.WriteLine("RegisterLxiServices:  {0} on {1}, service name {2}", err, adapter.Name, LxiMdnsAdaptor.ResolvedServiceName);
        Console.WriteLine("registered services:  {0}", LxiMdnsAdaptor.RegisteredServices);

        LxiMdnsAdaptor.ConfigureServiceMonitoring((uint)mac.Length, mac, services);
        LxiMdnsAdaptor.LxiMdnsServiceChanged += PrintServiceChange;
        // Service changes arrive on the browse worker thread while the main thread sleeps here.
        System.Threading.Thread.Sleep(3000);
        LxiMdnsAdaptor.LxiMdnsServiceChanged -= PrintServiceChange;
        return (0);
    }

    private static void PrintServiceChange(object sender, LxiMdnsServiceChangedEventArgs args) {
        LxiMdnsService service = args.Service;
        // "gone: " is padded to the width of "found:" so the names line up.
        Console.WriteLine("{0} {1} ({2}) port {3} on {4} {5}", args.Added ? "found:" : "gone: ", service.ServiceName,
            service.ServiceType, service.Port, service.HostName, service.HostIpAddress);
        Console.WriteLine("       {0}", string.Join(" ", service.TxtFields.Select(field => field.Name + "=" + field.Value)));
    }
}
