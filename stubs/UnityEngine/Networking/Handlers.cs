// Stand-in for UnityEngine.Networking's upload and download handlers: the request body, and the response body fed to the handler on the main thread as it arrives.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        private byte[] _data;
        private string _contentType;

        internal UploadHandler(byte[] data) => _data = data;

        public byte[] data => _data;

        public string contentType
        {
            get => _contentType;
            set => _contentType = value;
        }

        public virtual void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) : base(data)
        {
        }
    }

    public class DownloadHandler : IDisposable
    {
        private Encoding _encoding = Encoding.UTF8;

        public bool isDone { get; private set; }

        public string error { get; internal set; }

        public byte[] data => GetData();

        public string text => GetText();

        protected virtual byte[] GetData() => null;

        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            return bytes != null && bytes.Length > 0 ? _encoding.GetString(bytes) : "";
        }

        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;

        protected virtual void ReceiveContentLengthHeader(ulong contentLength)
        {
        }

        protected virtual void CompleteContent()
        {
        }

        public virtual void Dispose()
        {
        }

        internal void BeginResponse(string charset, long? contentLength)
        {
            if (!string.IsNullOrEmpty(charset))
            {
                try
                {
                    _encoding = Encoding.GetEncoding(charset.Trim('"'));
                }
                catch (ArgumentException)
                {
                    _encoding = Encoding.UTF8;
                }
            }

            if (contentLength.HasValue)
            {
                ReceiveContentLengthHeader((ulong)contentLength.Value);
            }
        }

        internal virtual bool Receive(byte[] chunk) => ReceiveData(chunk, chunk.Length);

        internal void Complete()
        {
            CompleteContent();
            isDone = true;
        }

        internal static T GetCheckedDownloader<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www == null)
            {
                throw new ArgumentNullException(nameof(www), "Cannot get content from a null UnityWebRequest object");
            }

            if (!www.isDone)
            {
                throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            }

            if (www.result == UnityWebRequest.Result.ProtocolError)
            {
                throw new InvalidOperationException(www.error);
            }

            return (T)www.downloadHandler;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream _stream = new MemoryStream();

        protected override byte[] GetData() => _stream.ToArray();

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            _stream.Write(data, 0, dataLength);
            return true;
        }
    }

    public abstract class DownloadHandlerScript : DownloadHandler
    {
        private readonly byte[] _buffer;

        protected DownloadHandlerScript()
        {
        }

        protected DownloadHandlerScript(byte[] preallocatedBuffer) => _buffer = preallocatedBuffer;

        /// <summary>Hands the body over in pieces no longer than the preallocated buffer, when there is one.</summary>
        internal override bool Receive(byte[] chunk)
        {
            if (_buffer == null || _buffer.Length == 0)
            {
                return ReceiveData(chunk, chunk.Length);
            }

            for (int offset = 0; offset < chunk.Length; offset += _buffer.Length)
            {
                int length = Math.Min(_buffer.Length, chunk.Length - offset);
                Array.Copy(chunk, offset, _buffer, 0, length);
                if (!ReceiveData(_buffer, length))
                {
                    return false;
                }
            }

            return true;
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private Texture2D _texture;

        public Texture2D texture => _texture;

        protected override byte[] GetData() => _stream.ToArray();

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            _stream.Write(data, 0, dataLength);
            return true;
        }

        /// <summary>Decodes the PNG or JPEG body into the texture; other data leaves no texture and an error.</summary>
        protected override void CompleteContent()
        {
            var decoded = new Texture2D(2, 2);
            if (decoded.LoadImage(_stream.ToArray()))
            {
                _texture = decoded;
            }
            else
            {
                error = "Failed to decode texture";
            }
        }

        public static Texture2D GetContent(UnityWebRequest www) => GetCheckedDownloader<DownloadHandlerTexture>(www).texture;
    }
}
