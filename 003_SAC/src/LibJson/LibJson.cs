using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LibJson
{
    /// <summary>
    /// The server's answer to a security-key or OCR-job request.
    /// </summary>
    public class MySecurityKeys
    {
        public MySecurity Security;
    }

    public class MySecurity
    {
        public string Enabled;
        public string UploadFile;
        public string LocaleID;
        public string Keys;
        public string FileUrl;
    }

    /// <summary>
    /// A scanner job: SN, and every other field of the job kept as it came.
    /// </summary>
    public class MyJob
    {
        public string SN;

        [JsonExtensionData]
        public IDictionary<string, JToken> Fields;
    }

    /// <summary>
    /// The OCR job as it is sent to the server, every field kept as it came.
    /// </summary>
    public class MyOcredjobJson
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields;
    }

    /// <summary>
    /// The OCR part of an OCR job: whether to upload, and the files to upload.
    /// </summary>
    public class MyUploadfile
    {
        public MyOcr OCR;
    }

    public class MyOcr
    {
        public string UploadFile;
        public List<string> Files;
    }

    /// <summary>
    /// The server's answer to the ping.
    /// </summary>
    public class MyMessage
    {
        public string Status;
        public string Message;
    }

    public class UpdateInfo
    {
    }

    public class MyDownload
    {
    }

    public class MyDownloadItem
    {
    }
}
