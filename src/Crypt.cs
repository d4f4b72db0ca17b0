using System;
using System.IO;
using System.Security.Cryptography;

namespace Lannoro.Client
{
    // a stream that encrypts what is written to it into the wrapped stream, or decrypts what
    // is read from it: AES with PKCS7 padding, keyed from the archives' password. The wrapped
    // stream is never closed.
    sealed class Crypt : Stream
    {
        public enum Direction { Encrypt, Decrypt }

        static readonly byte[] Salt = System.Text.Encoding.ASCII.GetBytes("Lannoro.Crypt");

        readonly Direction direction;
        readonly ICryptoTransform transform;
        readonly CryptoStream stream;

        public Crypt(Stream wrapped, Direction direction)
        {
            this.direction = direction;
            using (var aes = Aes.Create())
            using (var key = new Rfc2898DeriveBytes(Lannoro.Util.GetZipPassword(), Salt))
            {
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key.GetBytes(32);
                aes.IV = key.GetBytes(16);
                transform = direction == Direction.Encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
            }
            stream = new CryptoStream(wrapped, transform, direction == Direction.Encrypt ? CryptoStreamMode.Write : CryptoStreamMode.Read, true);
        }

        // Encrypt: writes the final block and returns true. Decrypt: reads to the end and
        // returns false when the data does not end in valid padding (a wrong key or damaged data).
        public bool FlushFinal()
        {
            if (direction == Direction.Encrypt)
            {
                stream.FlushFinalBlock();
                return true;
            }
            try
            {
                byte[] buf = new byte[256];
                while (stream.Read(buf, 0, buf.Length) > 0)
                {
                }
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public override bool CanRead { get { return direction == Direction.Decrypt; } }
        public override bool CanWrite { get { return direction == Direction.Encrypt; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                stream.Dispose();
                transform.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
