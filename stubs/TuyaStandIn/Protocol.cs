// The device protocol as the stand-in's devices speak it: frames 0x000055AA ... 0x0000AA55 with a
// CRC-32, and payloads in AES-ECB with the device's local key, base64 and checked by MD5, in the
// 3.1 (TCP) and 2.1 (MQTT) forms.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TuyaStandIn
{
    public static class Protocol
    {
        public const int StatusCommand = 10;
        public const int ControlCommand = 7;
        public const int StateChangedCommand = 8;
        public const int BeaconCommand = 0x13;

        private static readonly byte[] Prefix = { 0x00, 0x00, 0x55, 0xAA };
        private static readonly byte[] Suffix = { 0x00, 0x00, 0xAA, 0x55 };

        /// <summary>
        /// A frame as a device sends it: a return code of 0 before the payload.
        /// </summary>
        public static byte[] DeviceFrame(int command, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.Write(Prefix);
            frame.Write(BigEndian(0));
            frame.Write(BigEndian((uint)command));
            frame.Write(BigEndian((uint)(4 + payload.Length + 8)));
            frame.Write(BigEndian(0));
            frame.Write(payload);
            frame.Write(BigEndian(Crc32(frame.ToArray())));
            frame.Write(Suffix);
            return frame.ToArray();
        }

        /// <summary>
        /// Reads one frame as the library sends it (no return code) and gives its command and
        /// payload; null at the end of the stream. A frame that does not check is an error.
        /// </summary>
        public static (int Command, byte[] Payload)? ReadFrame(Stream stream)
        {
            var header = new byte[16];
            try
            {
                stream.ReadExactly(header);
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            var length = (int)FromBigEndian(header, 12);
            if (!header.Take(4).SequenceEqual(Prefix) || length < 8 || length > 65536)
            {
                throw new InvalidDataException("not a frame");
            }
            var rest = new byte[length];
            stream.ReadExactly(rest);
            var frame = header.Concat(rest).ToArray();
            if (!rest.Skip(length - 4).SequenceEqual(Suffix) || FromBigEndian(frame, frame.Length - 8) != Crc32(frame.Take(frame.Length - 8).ToArray()))
            {
                throw new InvalidDataException("frame does not check");
            }
            return ((int)FromBigEndian(header, 8), rest.Take(length - 8).ToArray());
        }

        public static string Encrypt(string json, string localKey, string version)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(localKey);
                var data = Convert.ToBase64String(aes.EncryptEcb(Encoding.UTF8.GetBytes(json), PaddingMode.PKCS7));
                return version + Checksum(data, localKey, version) + data;
            }
        }

        /// <summary>
        /// The JSON of an encrypted payload, or null when its checksum or key does not fit.
        /// </summary>
        public static string Decrypt(string payload, string localKey, string version)
        {
            try
            {
                var data = payload.Substring(version.Length + 16);
                if (!payload.StartsWith(version, StringComparison.Ordinal) || payload.Substring(version.Length, 16) != Checksum(data, localKey, version))
                {
                    return null;
                }
                using (var aes = Aes.Create())
                {
                    aes.Key = Encoding.UTF8.GetBytes(localKey);
                    return Encoding.UTF8.GetString(aes.DecryptEcb(Convert.FromBase64String(data), PaddingMode.PKCS7));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Checksum(string data, string localKey, string version)
        {
            var versionName = version == "3.1" ? "lpv" : "pv";
            return State.Md5Hex("data=" + data + "||" + versionName + "=" + version + "||" + localKey).Substring(8, 16);
        }

        private static byte[] BigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static uint FromBigEndian(byte[] bytes, int offset)
        {
            return (uint)(bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3]);
        }

        /// <summary>
        /// CRC-32 (reflected, polynomial 0xEDB88320), bit by bit.
        /// </summary>
        public static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
