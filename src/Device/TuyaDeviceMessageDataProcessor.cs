using System;
using System.Linq;
using Layer4Stack.DataProcessors.Base;
using Layer4Stack.DataProcessors.Interfaces;
using Layer4Stack.DataProcessors;
using System.IO;

namespace TuyaSmart.Device
{
	class TuyaDeviceMessageDataProcessorConfig : DataProcessorConfigBase
	{
		internal TuyaDeviceMessageDataProcessorConfig()
		{
		}
	}

	/// <summary>
	/// Not thread-safe: received bytes and GetNewData share one MemoryStream.
	/// </summary>
	class TuyaDeviceDataProcessor : IDataProcessor
	{
		private const int BUFFERED_DATA_SIZE = 1024 * 256;

		private MemoryStream memoryStream;

		public TuyaDeviceDataProcessor() : this(new TuyaDeviceMessageDataProcessorConfig())
		{
		}

		public TuyaDeviceDataProcessor(TuyaDeviceMessageDataProcessorConfig config)
		{
			this.memoryStream = new MemoryStream();
		}

		public byte[] FilterSendData(byte[] msg)
		{
			return msg;
		}

		public void ProcessReceivedRawData(byte[] buffer, int length)
		{
			// Bytes beyond BUFFERED_DATA_SIZE are dropped from the front, so the oldest data is
			// lost first; a negative count means nothing is trimmed.
			var bytesToTrim = (int) ((this.memoryStream.Length + length) - BUFFERED_DATA_SIZE);
			var stream = TrimStart(memoryStream, bytesToTrim);
			stream.Write(buffer, 0, length);
		}


		/// <summary>
		/// Fetches message block from read stream, otherwise, null
		/// </summary>
		public byte[] GetNewData()
		{
			var startPos = (int) SearchMemoryStream(memoryStream, TuyaNetwork.TuyaPacketPrefix);

			if (startPos != -1)
			{
				// Found full prefix, check if we have the full packet too 

				if ((startPos + 6 * 4) > memoryStream.Length)
				{
					// don't have the full TuyaPacketPrefix header, yet. Keep reading more data into stream
					return null;
				}

				var buffer = memoryStream.GetBuffer();
				// The header length is big-endian at offset 12, so its four bytes are reversed
				// before BitConverter reads them on a little-endian machine.
				var Length = BitConverter.ToInt32(
					buffer.Skip(startPos + 3 * 4).Take(4).Reverse().ToArray(), 0);
				// Rejecting out-of-range lengths keeps data.Length positive and within the buffer
				// limit.
				if (Length < 0 || Length > BUFFERED_DATA_SIZE - 4 * 4)
				{
					// header length cannot describe a packet that fits the buffer, skip past this prefix
					TrimStart(memoryStream, startPos + TuyaNetwork.TuyaPacketPrefix.Length);
					return null;
				}
				// The packet is the 16 bytes up to and including the length field plus Length
				// more; e.g. Length 40 needs 56 bytes from startPos.
				if (memoryStream.Length < (long) startPos + 4 * 4 + Length)
				{
					// don't have the full TuyaPacketPrefix+Body, yet. Keep reading more data into stream
					return null;
				}

				var data = new byte[Length + 4 * 4];

				Buffer.BlockCopy(buffer, startPos, data, 0, data.Length);

				// Trim off of memoryStream
				TrimStart(memoryStream, startPos + data.Length);

				return data;
			}
			else if (memoryStream.Length >= 4)
			{
				// end of buffer might not be end with prefix signature, so keep enough to check signature in next round.
				TrimStart(memoryStream, (int) memoryStream.Length - 3);
			}

			return null;
		}

		/// <summary>
		/// Drops number of bytes from beginning of MemoryStream and returns updated MemoryStream
		/// </summary>
		private static MemoryStream TrimStart(MemoryStream memoryStream, int trimCount)
		{
			if (trimCount > 0)
			{
				// trim from start
				var buffer = memoryStream.GetBuffer();
				// GetBuffer exposes the backing array, so the copy shifts data in place before the
				// length shrinks.
				Buffer.BlockCopy(buffer, trimCount, buffer, 0, ((int) memoryStream.Length - trimCount));
				memoryStream.SetLength(memoryStream.Length - (trimCount));
			}

			return memoryStream;
		}



		private static long SearchMemoryStream(MemoryStream memoryStream, byte[] searchFor)
		{
			int nextByte;
			long i = 0, patternIndex = 0;
			var buffer = memoryStream.GetBuffer();

			while (i < memoryStream.Length)
			{
				nextByte = buffer[i++];
				if (nextByte == searchFor[patternIndex++])
				{
					if (patternIndex == searchFor.Length)
					{
						return i - searchFor.Length;
					}
				}
				else
				{
					// On a mismatch the scan restarts at 1 only if this byte opens the pattern; an
					// earlier partial match is not otherwise revisited.
					patternIndex = (nextByte == searchFor[0]) ? 1 : 0;
				}
			}

			return -1;
		}
	}
}
