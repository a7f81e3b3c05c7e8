// Stand-in for the maker's S3 wrapper: S3 can't be had here, so a local folder named by the
// appSetting "s3localfolder" stands for the buckets, one sub-folder a bucket.
using System;
using System.Configuration;
using System.IO;

namespace GartaviaShareCommon.AmazonS3
{
    public class S3Wrapper
    {
        public string BucketName { get; set; } = "";
        public string BasePath { get; set; } = "";

        public S3Wrapper(string strAccessKey, string strSecretKey, string strRegion)
        {
        }

        /// <summary>Copies the object at BasePath + key in the bucket to the local path; false when it is missing.</summary>
        public bool getObject(string strKey, string strVersion, string strLocalPath)
        {
            try
            {
                string strSource = Path.Combine(ConfigurationManager.AppSettings["s3localfolder"] ?? "", BucketName, BasePath + strKey);
                File.Copy(strSource, strLocalPath, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
