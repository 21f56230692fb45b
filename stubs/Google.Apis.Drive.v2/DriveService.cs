// Stand-in for Google's Google.Apis.Drive.v2 package, which is not served here. It holds only what
// GDUploadExec.cs uses: the service, Files.Insert as a resumable upload (the protocol itself is
// the served Google.Apis package's ResumableUpload), and the file's metadata.
using System.Collections.Generic;
using System.IO;
using Google.Apis.Services;
using Google.Apis.Upload;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v2
{
    public class DriveService : BaseClientService
    {
        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource(this);
        }

        public FilesResource Files { get; private set; }

        public override string Name { get { return "drive"; } }

        // Initializer.BaseUri when set, Drive's own address otherwise.
        public override string BaseUri { get { return BaseUriOverride ?? "https://www.googleapis.com/drive/v2/"; } }

        public override string BasePath { get { return "drive/v2/"; } }

        public override IList<string> Features { get { return new string[0]; } }
    }

    public class FilesResource
    {
        private readonly IClientService service;

        public FilesResource(IClientService service)
        {
            this.service = service;
        }

        public InsertMediaUpload Insert(Data.File body, Stream stream, string contentType)
        {
            return new InsertMediaUpload(service, body, stream, contentType);
        }

        public class InsertMediaUpload : ResumableUpload<Data.File, Data.File>
        {
            // The leading slash puts the upload path at the server's root, beside BaseUri's path.
            public InsertMediaUpload(IClientService service, Data.File body, Stream stream, string contentType)
                : base(service, "/upload/drive/v2/files", "POST", stream, contentType)
            {
                Body = body;
            }
        }
    }
}

namespace Google.Apis.Drive.v2.Data
{
    public class File
    {
        [JsonProperty("title")]
        public string Title { get; set; }
    }
}
