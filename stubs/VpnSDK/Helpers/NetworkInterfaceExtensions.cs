// Stand-in for the maker's VpnSDK: the helpers that find the tunnel's network interface and watch its traffic. They read
// the device's interfaces as they are; the stand-in creates none, so they find only adapters that exist on the device.
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using VpnSDK.DTO;

namespace VpnSDK.Extensions
{
    public static class NetworkInterfaceExtensions
    {
        /// <summary>
        /// The first interface that is up whose name or description holds one of the given names (empty ones are skipped).
        /// </summary>
        public static NetworkInterface GetVpnInterface(params string[] names)
        {
            string[] wanted = (names ?? Array.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name)).ToArray();
            if (wanted.Length == 0)
            {
                return null;
            }

            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up)
                .FirstOrDefault(networkInterface => wanted.Any(name =>
                    networkInterface.Name.Contains(name, StringComparison.OrdinalIgnoreCase)
                    || networkInterface.Description.Contains(name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The bytes received and sent through the interface since the subscription, every interval; null once the
        /// interface can no longer be read.
        /// </summary>
        public static IObservable<DataUsage> ObserveDataUsageFromStart(this NetworkInterface networkInterface, TimeSpan interval, IScheduler scheduler)
        {
            ArgumentNullException.ThrowIfNull(networkInterface);
            return Observable.Defer(() =>
            {
                DataUsage start = ReadCounters(networkInterface) ?? new DataUsage(0, 0);
                return Observable.Interval(interval, scheduler)
                    .Select(_ => ReadCounters(networkInterface))
                    .Select(current => current == null ? null : new DataUsage(current.Received - start.Received, current.Sent - start.Sent));
            });
        }

        private static DataUsage ReadCounters(NetworkInterface networkInterface)
        {
            try
            {
                IPInterfaceStatistics statistics = networkInterface.GetIPStatistics();
                return new DataUsage(statistics.BytesReceived, statistics.BytesSent);
            }
            catch (NetworkInformationException)
            {
                return null;
            }
        }
    }
}
