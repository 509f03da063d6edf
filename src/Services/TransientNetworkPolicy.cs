/*
 * Sorts exceptions into the timeout, dns, network and other classes and says which classes count
 * as transient. It also offers a fixed two-step retry delay list and an internet connectivity
 * check. Classify looks for a SocketException in the exception and its InnerException chain.
 */
using System.Net.Sockets;
using Windows.Networking.Connectivity;

namespace AFOQTTBASPrep.Services
{
    internal static class TransientNetworkPolicy
    {
        /// <summary>
        /// Two delays: 500 ms, then 1500 ms.
        /// </summary>
        public static readonly TimeSpan[] RetryDelays =
        [
            TimeSpan.FromMilliseconds(500),
            TimeSpan.FromMilliseconds(1500)
        ];

        public const string ClassTimeout = "timeout";
        public const string ClassDns = "dns";
        public const string ClassNetwork = "network";
        public const string ClassOther = "other";

        public static string Classify(Exception? exception)
        {
            if (exception == null)
                return ClassOther;

            // TaskCanceledException derives from OperationCanceledException, so any cancellation
            // is classed as a timeout.
            if (exception is TaskCanceledException or OperationCanceledException)
                return ClassTimeout;

            if (exception is HttpRequestException)
            {
                // Only HostNotFound, NoData and TryAgain count as DNS; any other socket error, or
                // none at all, makes an HTTP failure "network".
                var socketInner = FindInner<SocketException>(exception);
                if (socketInner != null &&
                    (socketInner.SocketErrorCode == SocketError.HostNotFound ||
                     socketInner.SocketErrorCode == SocketError.NoData ||
                     socketInner.SocketErrorCode == SocketError.TryAgain))
                {
                    return ClassDns;
                }

                return ClassNetwork;
            }

            // A non-HTTP exception with a socket error anywhere in its chain is "network";
            // anything else, such as an InvalidOperationException, is "other".
            if (FindInner<SocketException>(exception) != null)
                return ClassNetwork;

            return ClassOther;
        }

        /// <summary>
        /// Exact string comparison, so "other" or any unknown string is not transient.
        /// </summary>
        public static bool IsTransient(string failureClass) =>
            failureClass == ClassTimeout ||
            failureClass == ClassDns ||
            failureClass == ClassNetwork;

        public static bool IsInternetAvailable()
        {
            try
            {
                var profile = NetworkInformation.GetInternetConnectionProfile();
                // No connection profile, or a connection below full internet access, reports
                // false.
                return profile != null && profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
            }
            catch
            {
                // If the check itself throws, it reports true, so a failed probe is not treated as
                // being offline.
                return true;
            }
        }

        private static T? FindInner<T>(Exception exception) where T : Exception
        {
            // Starts with the exception itself and follows only the InnerException chain.
            for (Exception? current = exception; current != null; current = current.InnerException)
            {
                if (current is T match)
                    return match;
            }

            return null;
        }
    }
}
