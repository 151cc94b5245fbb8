// Stand-in for com.openai.unity's files API: lists the files of the account's memory (added by the backend stand-in when it uploads one).
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OpenAI.Files
{
    public sealed class FilesEndpoint : OpenAIBaseEndpoint
    {
        internal FilesEndpoint(string apiKey) : base(apiKey)
        {
        }

        public async Task<IReadOnlyList<FileResponse>> ListFilesAsync(string purpose = null, CancellationToken cancellationToken = default)
        {
            OpenAIAccount account = await ReachAsync(cancellationToken);
            lock (account.gate)
            {
                return account.files.Where(f => purpose == null || f.Purpose == purpose).ToList();
            }
        }
    }

    public sealed class FileResponse
    {
        internal FileResponse(string fileName, string purpose)
        {
            Id = OpenAIAccount.NewId("file");
            FileName = fileName;
            Purpose = purpose;
        }

        internal string Id { get; }

        public string FileName { get; }

        internal string Purpose { get; }
    }
}
