/*
 * Describes an available update by version, download URL, release info, file size and hash; the
 * constructor sets every property once, and none has a setter afterwards.
 */
using System;

namespace Zalbevan.SeldeMex.Responses
{
    public class UpdateResponse
    {
        public UpdateResponse(String version, String downloadUrl, String releaseInfo, Int32 fileSize, Byte[] hash)
        {
            this.Version = version;
            this.DownloadUrl = downloadUrl;
            this.ReleaseInfo = releaseInfo;
            this.FileSize = fileSize;
            this.Hash = hash;
        }

        public String Version { get; }

        public String DownloadUrl { get; }

        public String ReleaseInfo { get; }

        public Int32 FileSize { get; }

        public Byte[] Hash { get; }
    }
}
