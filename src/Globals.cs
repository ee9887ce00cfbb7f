/*
 * Holds process-wide static state. This covers server identity strings that the host sets, a
 * reinitialise event that any code can subscribe to and raise, and a random generator seeded per
 * server. It also bundles the S3 region, credentials and bucket into the AmazonUploadConfig used
 * for screenshot uploads. DbUtil metric rows and screenshot file names both read ServerName.
 */
using System;
using Amazon;

namespace ServiceUtilities
{
    public static class Globals
    {
        /// <summary>
        /// Null until the host assigns it; GetServerHashCode and the screenshot file names depend
        /// on it.
        /// </summary>
        public static string ServerName { get; set; }
        public static string ServerIp { get; set; }
        public static string VersionData { get; set; }
        public static string ExternalIp { get; set; }
        public static string ApplicationBasePath { get; set; }

        private static EventHandler reInitialise;

        /// <summary>
        /// Subscribing and unsubscribing take no lock. Each accessor builds a new delegate from a
        /// snapshot of the field and publishes it with CompareExchange, retrying if another thread
        /// changed the field in between, so no concurrent add or remove is lost.
        /// </summary>
        public static event EventHandler ReInitialise
        {
            add
            {
                EventHandler prev;
                EventHandler current = reInitialise;
                do
                {
                    prev = current;
                    var comb = (EventHandler) Delegate.Combine(prev, value);
                    current = System.Threading.Interlocked.CompareExchange(ref reInitialise, comb, prev);
                }
                while (current != prev);
            }
            remove
            {
                EventHandler prev;
                EventHandler current = reInitialise;
                do
                {
                    prev = current;
                    var newref = (EventHandler) Delegate.Remove(prev, value);
                    current = System.Threading.Interlocked.CompareExchange(ref reInitialise, newref, prev);
                }
                while (current != prev);
            }
        }

        /// <summary>
        /// Reading the field into a local first means a concurrent unsubscribe can't make it null
        /// between the check and the call; handlers run synchronously on the caller's thread with a
        /// null sender.
        /// </summary>
        public static void NotifyReInitialise()
        {
            var handler = reInitialise;
            if (handler != null)
            {
                handler(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each call returns a new generator seeded from ServerName's hash, so within one process
        /// every call for the same name yields the same sequence. ServerName must be set first.
        /// </summary>
        public static Random GetServerHashCode()
        {
            return new Random(ServerName.GetHashCode());
        }

        public static RegionEndpoint Region = RegionEndpoint.EUWest1;

        public const string AccessKey = "YOUR_AWS_ACCESS_KEY_ID";
        public const string SecretAccessKey = "YOUR_AWS_SECRET_ACCESS_KEY";
        public const string S3Bucket = "example-loadtest-bucket";

        /// <summary>
        /// Built once from the constants and Region, which is initialised before it; later
        /// assignments to Region do not reach this config.
        /// </summary>
        public static AmazonUploadConfig AmazonUploadConfig = new AmazonUploadConfig
        {
            AccessKeyId = AccessKey,
            SecretAccessKeyId = SecretAccessKey,
            RegionEndpoint = Region,
            BucketName = S3Bucket
        };
    }
}
