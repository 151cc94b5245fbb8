// Stand-in for UnityEngine.WWWForm: form fields and files encoded as Unity does, urlencoded or (with files) multipart/form-data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace UnityEngine
{
    public class WWWForm
    {
        private const string BoundaryCharacters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        private readonly List<string> _fieldNames = new List<string>();
        private readonly List<string> _fileNames = new List<string>();
        private readonly List<string> _types = new List<string>();
        private readonly List<byte[]> _formData = new List<byte[]>();
        private readonly string _boundary;
        private bool _containsFiles;

        public WWWForm()
        {
            var random = new System.Random(Guid.NewGuid().GetHashCode());
            var boundary = new char[40];
            for (int i = 0; i < boundary.Length; i++)
            {
                boundary[i] = BoundaryCharacters[random.Next(BoundaryCharacters.Length)];
            }

            _boundary = new string(boundary);
        }

        public Dictionary<string, string> headers
        {
            get
            {
                var result = new Dictionary<string, string>();
                result["Content-Type"] = _containsFiles ? $"multipart/form-data; boundary=\"{_boundary}\"" : "application/x-www-form-urlencoded";
                return result;
            }
        }

        public byte[] data => _containsFiles ? EncodeMultipart() : EncodeUrl();

        public void AddField(string fieldName, string value) => AddField(fieldName, value, Encoding.UTF8);

        public void AddField(string fieldName, string value, Encoding e)
        {
            _fieldNames.Add(fieldName);
            _fileNames.Add(null);
            _formData.Add(e.GetBytes(value ?? ""));
            _types.Add($"text/plain; charset=\"{e.WebName}\"");
        }

        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());

        public void AddBinaryData(string fieldName, byte[] contents) => AddBinaryData(fieldName, contents, null, null);

        public void AddBinaryData(string fieldName, byte[] contents, string fileName) => AddBinaryData(fieldName, contents, fileName, null);

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            _containsFiles = true;
            _fieldNames.Add(fieldName);
            _fileNames.Add(fileName ?? "file.dat");
            _formData.Add(contents ?? Array.Empty<byte>());
            _types.Add(mimeType ?? "application/octet-stream");
        }

        private byte[] EncodeUrl()
        {
            var builder = new StringBuilder();
            for (int i = 0; i < _fieldNames.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append('&');
                }

                builder.Append(WebUtility.UrlEncode(_fieldNames[i]));
                builder.Append('=');
                builder.Append(WebUtility.UrlEncode(Encoding.UTF8.GetString(_formData[i])));
            }

            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        private byte[] EncodeMultipart()
        {
            using var stream = new MemoryStream();
            void Write(string text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }

            for (int i = 0; i < _fieldNames.Count; i++)
            {
                Write("\r\n--" + _boundary + "\r\n");
                Write("Content-Type: " + _types[i] + "\r\n");
                Write("Content-disposition: form-data; name=\"" + _fieldNames[i] + "\"");
                if (_fileNames[i] != null)
                {
                    Write("; filename=\"" + _fileNames[i] + "\"");
                }

                Write("\r\n\r\n");
                stream.Write(_formData[i], 0, _formData[i].Length);
            }

            Write("\r\n--" + _boundary + "--\r\n");
            return stream.ToArray();
        }
    }
}
