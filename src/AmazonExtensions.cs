/*
 * Uploads content to an S3 bucket through the SDK's transfer utility. Each of the three extension
 * methods takes a file stream, a byte array or a string, builds a new client and transfer utility
 * from an AmazonUploadConfig, sends one upload request and then disposes both. All three requests
 * use the same storage class, part size and bucket-owner-full-control ACL, and all leave the input
 * stream open. They differ only in where the stream comes from and in the content type.
 * AmazonUploadMetaData is a list of string pairs with an Empty accessor, and none of these methods
 * read it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;

namespace ServiceUtilities
{
    /// <summary>
    /// Because this is a plain list of key-value pairs, duplicate keys and insertion order are both
    /// kept.
    /// </summary>
    public class AmazonUploadMetaData : List<KeyValuePair<string, string>>
    {
        public AmazonUploadMetaData()
        {
        }

        public AmazonUploadMetaData(IEnumerable<KeyValuePair<string, string>> keyValuePairs)
            : base(keyValuePairs)
        {
        }

        public static AmazonUploadMetaData Empty
        {
            // Each read returns a new empty instance, so a caller that adds to it never changes
            // what the next caller gets.
            get { return new AmazonUploadMetaData(); }
        }
    }

    /// <summary>
    /// Holds the credentials, bucket and region that every upload method reads; none of these
    /// values are checked before use.
    /// </summary>
    public class AmazonUploadConfig
    {
        public string AccessKeyId { get; set; }
        public string SecretAccessKeyId { get; set; }
        public string BucketName { get; set; }
        public RegionEndpoint RegionEndpoint { get; set; }
    }

    public static class AmazonExtensions
    {
        /// <summary>
        /// The caller still owns the FileStream and must dispose it, because AutoCloseStream is
        /// false. Upload blocks until the object is stored, and any exception from the client or
        /// the transfer reaches the caller.
        /// </summary>
        public static void UploadImageToAmazonS3(this FileStream fileStream, string fileKey, AmazonUploadConfig uploadConfig)
        {
            using (var client = new AmazonS3Client(uploadConfig.AccessKeyId,
                uploadConfig.SecretAccessKeyId, uploadConfig.RegionEndpoint))
            using (var fileTransferUtility = new TransferUtility(client))
            {
                // The 5 MiB part size, the smallest that S3 takes, applies only when the transfer
                // utility splits the upload into parts.
                var transferUtilityUploadRequest = new TransferUtilityUploadRequest
                {
                    BucketName = uploadConfig.BucketName,
                    InputStream = fileStream,
                    StorageClass = S3StorageClass.ReducedRedundancy,
                    PartSize = 5242880,
                    Key = fileKey,
                    CannedACL = S3CannedACL.BucketOwnerFullControl,
                    AutoCloseStream = false,
                    ContentType = "image/jpeg"
                };
                fileTransferUtility.Upload(transferUtilityUploadRequest);
            }
        }

        /// <summary>
        /// Wraps the bytes in a MemoryStream and uploads them under fileKey with the image/jpeg
        /// content type; exceptions from the SDK are not caught here.
        /// </summary>
        public static void UploadImageAsByteArray(this byte[] content, string fileKey, AmazonUploadConfig uploadConfig)
        {
            using (var client = new AmazonS3Client(uploadConfig.AccessKeyId,
                uploadConfig.SecretAccessKeyId, uploadConfig.RegionEndpoint))
            using (var fileTransferUtility = new TransferUtility(client))
            {
                var transferUtilityUploadRequest = new TransferUtilityUploadRequest
                {
                    BucketName = uploadConfig.BucketName,
                    InputStream = new MemoryStream(content),
                    StorageClass = S3StorageClass.ReducedRedundancy,
                    PartSize = 5242880,
                    Key = fileKey,
                    CannedACL = S3CannedACL.BucketOwnerFullControl,
                    AutoCloseStream = false,
                    ContentType = "image/jpeg"
                };
                fileTransferUtility.Upload(transferUtilityUploadRequest);
            }
        }

        public static void UploadStringToAmazonS3(this string toUpload, string fileKey, AmazonUploadConfig uploadConfig)
        {
            // This method owns the UTF-8 encoded memory stream and the outer using disposes it
            // after the upload, because AutoCloseStream is false; the object is stored as
            // text/plain.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(toUpload)))
            {
                using (var client = new AmazonS3Client(uploadConfig.AccessKeyId,
                    uploadConfig.SecretAccessKeyId, uploadConfig.RegionEndpoint))
                using (var fileTransferUtility = new TransferUtility(client))
                {
                    var transferUtilityUploadRequest = new TransferUtilityUploadRequest
                    {
                        BucketName = uploadConfig.BucketName,
                        InputStream = stream,
                        StorageClass = S3StorageClass.ReducedRedundancy,
                        PartSize = 5242880,
                        Key = fileKey,
                        CannedACL = S3CannedACL.BucketOwnerFullControl,
                        AutoCloseStream = false,
                        ContentType = "text/plain"
                    };
                    fileTransferUtility.Upload(transferUtilityUploadRequest);
                }
            }
        }
    }
}
