// Stand-in for the Dropbox.Api SDK's Dropbox.Api.Files namespace (Dropbox's .NET SDK, not
// available here): the file routes and types DDCDropBox calls. Each *Async method does its HTTP
// call synchronously and returns an already completed Task (faulted with ApiException on a
// non-2xx answer), because the callers read the results only when IsCompleted is true.
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dropbox.Api.Files
{
    public class FilesUserRoutes
    {
        private readonly DropboxHttp http;

        internal FilesUserRoutes(DropboxHttp http) { this.http = http; }

        public Task<Metadata> GetMetadataAsync(string path, bool includeMediaInfo = false, bool includeDeleted = false, bool includeHasExplicitSharedMembers = false)
        {
            return Run(() => Metadata.FromJson(http.Rpc("/2/files/get_metadata", new JObject
            {
                ["path"] = path,
                ["include_media_info"] = includeMediaInfo,
                ["include_deleted"] = includeDeleted,
                ["include_has_explicit_shared_members"] = includeHasExplicitSharedMembers
            })));
        }

        public Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            return Run<IDownloadResponse<FileMetadata>>(() =>
            {
                JObject result;
                byte[] body = http.Download("/2/files/download", new JObject { ["path"] = path }, out result);
                return new DownloadResponse<FileMetadata>(Metadata.FromJson(result) as FileMetadata, body);
            });
        }

        public Task<IDownloadResponse<ExportResult>> ExportAsync(string path)
        {
            return Run<IDownloadResponse<ExportResult>>(() =>
            {
                JObject result;
                byte[] body = http.Download("/2/files/export", new JObject { ["path"] = path }, out result);
                // The export's metadata is dropped here and an empty ExportResult is returned; in
                // the SDK, ExportResult carries the export and file metadata.
                return new DownloadResponse<ExportResult>(new ExportResult(), body);
            });
        }

        private static Task<T> Run<T>(Func<T> call)
        {
            try { return Task.FromResult(call()); }
            catch (Exception ex) { return Task.FromException<T>(ex); }
        }
    }

    public class Metadata
    {
        public string Name { get; private set; }
        public string PathLower { get; private set; }

        // The FileMetadata when this is a file, otherwise null.
        public FileMetadata AsFile { get { return this as FileMetadata; } }

        internal static Metadata FromJson(JObject o)
        {
            // Any tag other than "file" gives a plain Metadata here, whereas the SDK gives
            // FolderMetadata or DeletedMetadata.
            Metadata m = (string)o[".tag"] == "file"
                ? new FileMetadata { IsDownloadable = (bool?)o["is_downloadable"] ?? true }
                : new Metadata();
            m.Name = (string)o["name"];
            m.PathLower = (string)o["path_lower"];
            return m;
        }
    }

    public class FileMetadata : Metadata
    {
        public bool IsDownloadable { get; internal set; }
    }

    public class ExportResult { }

    public interface IDownloadResponse<T> : IDisposable
    {
        T Response { get; }
        Task<Stream> GetContentAsStreamAsync();
    }

    internal class DownloadResponse<T> : IDownloadResponse<T>
    {
        private readonly byte[] content;

        internal DownloadResponse(T response, byte[] content) { Response = response; this.content = content; }

        public T Response { get; }

        public Task<Stream> GetContentAsStreamAsync() { return Task.FromResult<Stream>(new MemoryStream(content, false)); }

        /// <summary>
        /// Disposing does nothing here; in the SDK it releases the HTTP response behind the content
        /// stream.
        /// </summary>
        public void Dispose() { }
    }
}
