/*
 * Checks the three S3 upload extensions (stream, byte array and string) against moto. Each test
 * uploads under a fresh GUID key, then downloads the object back with a client built from
 * Globals.AmazonUploadConfig. It compares the bytes and content type and checks that the storage
 * class is reduced redundancy. NewClient and Download are shared with the browser tests.
 */
using System;
using System.IO;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;
using ServiceUtilities;
using Xunit;

namespace ServiceUtilities.Tests
{
    /// <summary>
    /// Runs against moto's S3 server, which stubs/with-hosts.sh starts and names in AWS_ENDPOINT_URL_S3.
    /// </summary>
    public class AmazonExtensionsTests
    {
        /// <summary>
        /// A client with the same settings that the uploads use.
        /// </summary>
        internal static AmazonS3Client NewClient()
        {
            var config = Globals.AmazonUploadConfig;
            return new AmazonS3Client(config.AccessKeyId, config.SecretAccessKeyId, config.RegionEndpoint);
        }

        /// <summary>
        /// The whole body is copied into content before the response is disposed. The returned
        /// response is already disposed when the caller gets it, so callers should read only its
        /// headers and properties, never its stream.
        /// </summary>
        internal static GetObjectResponse Download(string key, out byte[] content)
        {
            using (var client = NewClient())
            using (var response = client.GetObject(Globals.AmazonUploadConfig.BucketName, key))
            using (var bytes = new MemoryStream())
            {
                response.ResponseStream.CopyTo(bytes);
                content = bytes.ToArray();
                return response;
            }
        }

        private static void AssertStored(string key, byte[] expected, string contentType)
        {
            byte[] content;
            var response = Download(key, out content);
            Assert.Equal(expected, content);
            Assert.Equal(contentType, response.Headers.ContentType);
            Assert.Equal(S3StorageClass.ReducedRedundancy, response.StorageClass);
        }

        [Fact]
        public void UploadsAFileStreamAndLeavesItOpen()
        {
            var path = Path.GetTempFileName();
            var bytes = new byte[] { 0xFF, 0xD8, 1, 2, 3 };
            File.WriteAllBytes(path, bytes);
            // A GUID in every key keeps repeated runs from reading each other's objects in the
            // shared bucket.
            var key = "stream-" + Guid.NewGuid() + ".jpg";
            using (var stream = new FileStream(path, FileMode.Open))
            {
                stream.UploadImageToAmazonS3(key, Globals.AmazonUploadConfig);
                // This checks that the upload leaves the caller's stream open; disposing it stays
                // the caller's job.
                Assert.True(stream.CanRead);
            }
            // The file is deleted only after the using block has closed the stream, and the stored
            // object is then checked from S3 alone.
            File.Delete(path);
            AssertStored(key, bytes, "image/jpeg");
        }

        [Fact]
        public void UploadsAByteArray()
        {
            var bytes = new byte[] { 0xFF, 0xD8, 4, 5, 6 };
            var key = "bytes-" + Guid.NewGuid() + ".jpg";
            bytes.UploadImageAsByteArray(key, Globals.AmazonUploadConfig);
            AssertStored(key, bytes, "image/jpeg");
        }

        [Fact]
        public void UploadsAString()
        {
            var key = "text-" + Guid.NewGuid() + ".txt";
            "metrics, ünïcode".UploadStringToAmazonS3(key, Globals.AmazonUploadConfig);
            // The expected bytes are the UTF-8 encoding, so the accented letters, two bytes each,
            // check which text encoding the upload uses.
            AssertStored(key, Encoding.UTF8.GetBytes("metrics, ünïcode"), "text/plain");
        }
    }
}
