// Stand-in for the Java runtime classes of the Android host (Java.Lang, Java.Util, Java.IO): only what FenrovoNexus calls.
using System;
using System.Text;
using Mono.Unix;
using Mono.Unix.Native;

namespace Java.Lang
{
    /// <summary>Base of the objects the host hands out; Dispose releases what a subclass holds.</summary>
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        static Locale _default = new Locale("en");

        public Locale(string language)
        {
            // A null language becomes empty, and the case is kept as given. Java's Locale throws
            // on null and lowercases the language.
            Language = language ?? "";
        }

        internal string Language { get; }

        public static Locale Default
        {
            get { return _default; }
            set { _default = value; }
        }

        public override string ToString()
        {
            return Language;
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string _path;

        public File(string path)
        {
            _path = path;
        }

        public static string Separator => "/";
        public static char SeparatorChar => '/';

        /// <summary>
        /// GetFullPath also resolves . and .. segments, which Java's getAbsolutePath leaves in
        /// place.
        /// </summary>
        public string AbsolutePath => System.IO.Path.GetFullPath(_path);

        public bool Exists()
        {
            return System.IO.File.Exists(_path) || System.IO.Directory.Exists(_path);
        }

        public bool Delete()
        {
            try
            {
                if (System.IO.File.Exists(_path))
                    System.IO.File.Delete(_path);
                else if (System.IO.Directory.Exists(_path))
                    System.IO.Directory.Delete(_path);
                else
                    return false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override string ToString()
        {
            return _path;
        }
    }

    /// <summary>A character sink; subclasses write the characters out.</summary>
    public abstract class Writer : Java.Lang.Object
    {
        public abstract Writer Append(string text);

        public Writer Append(char c)
        {
            return Append(c.ToString());
        }

        public abstract void Flush();
        public abstract void Close();
    }

    /// <summary>
    /// Writes UTF-8 text to a file through open(2) (Mono.Unix), so it works while another part of
    /// the process holds a FileStream on the same file.
    /// </summary>
    public class FileWriter : Writer
    {
        UnixStream _stream;

        public FileWriter(string path, bool append)
        {
            var flags = OpenFlags.O_WRONLY | OpenFlags.O_CREAT | (append ? OpenFlags.O_APPEND : OpenFlags.O_TRUNC);
            int fd = Syscall.open(path, flags, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR
                                               | FilePermissions.S_IRGRP | FilePermissions.S_IROTH);
            if (fd < 0)
                throw new System.IO.IOException(path + ": " + UnixMarshal.GetErrorDescription(Stdlib.GetLastError()));
            _stream = new UnixStream(fd, true);
        }

        public override Writer Append(string text)
        {
            if (_stream == null)
                throw new System.IO.IOException("Stream closed");
            var bytes = Encoding.UTF8.GetBytes(text ?? "null");
            _stream.Write(bytes, 0, bytes.Length);
            return this;
        }

        public override void Flush()
        {
            _stream?.Flush();
        }

        public override void Close()
        {
            _stream?.Close();
            _stream = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
        }
    }

    /// <summary>Collects text and hands it to the inner writer on Flush and Close.</summary>
    public class BufferedWriter : Writer
    {
        readonly Writer _inner;
        readonly StringBuilder _buffer = new StringBuilder();
        bool _closed;

        public BufferedWriter(Writer inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// Java's BufferedWriter writes out whenever its 8192-character buffer fills. Here nothing
        /// reaches the inner writer before Flush or Close, however much is appended.
        /// </summary>
        public override Writer Append(string text)
        {
            if (_closed)
                throw new System.IO.IOException("Stream closed");
            _buffer.Append(text ?? "null");
            return this;
        }

        public void NewLine()
        {
            Append("\n");
        }

        public override void Flush()
        {
            if (_buffer.Length > 0)
            {
                _inner.Append(_buffer.ToString());
                _buffer.Clear();
            }
            _inner.Flush();
        }

        public override void Close()
        {
            if (_closed)
                return;
            Flush();
            _inner.Close();
            _closed = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
        }
    }
}
