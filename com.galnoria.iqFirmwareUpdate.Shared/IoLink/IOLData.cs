/*
 * Holds one value as a list of raw bytes and converts it to and from typed values and text
 * according to an IOLDataType. SetData encodes a typed object into bytes, SetDataFromString parses
 * text into that object first, and GetData and GetDataString decode the same bytes back. The Type
 * property picks the format that StringData and ToString use. A nonzero FixedByteLength pads or
 * rejects every encoded value, and isError records whether the last SetData stored anything.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using com.galnoria.iqFirmwareUpdate.Shared.Utils;

namespace com.galnoria.iqFirmwareUpdate.Shared.IoLink
{
	public class IOLData
	{
		public IOLData()
		{
		}
		/// <summary>
		/// Raised only through OnChanged; SetData does not raise it, so callers must call OnChanged
		/// after changing the value.
		/// </summary>
		public event Action Changed;

		private bool isError;
		/// <summary>
		/// Zero means any length is accepted; otherwise every stored value must end up exactly this
		/// many bytes long.
		/// </summary>
		private int fixedByteLength;

		private IOLDataType type;
		public IOLDataType Type
		{
			get
			{
				return type;
			}
			set
			{
				type = value;
			}
		}

		public string StringData
		{
			get
			{
				return GetDataString(type);
			}
			set
			{
				SetDataFromString(type, value);
			}
		}

		/// <summary>
		/// The getter returns the stored list itself, so edits through it change the value
		/// directly.
		/// </summary>
		public IList<byte> HexArrData { get => (List<byte>)GetData(IOLDataType.hexar); set => SetData(IOLDataType.hexar, value); }
		/// <summary>
		/// The getter throws InvalidProgramException unless exactly two bytes are stored.
		/// </summary>
		public UInt16 UInt16Data { get => (UInt16)GetData(IOLDataType.uint16); set => SetData(IOLDataType.uint16, value); }
		public byte ByteData { get => (byte)GetData(IOLDataType.uint8); set => SetData(IOLDataType.uint8, value); }
		public int FixedByteLength { get => fixedByteLength; set => fixedByteLength = value; }
		public bool IsError { get => isError; }

		/// <summary>
		/// Integers are kept most significant byte first on a little-endian host, and text is kept
		/// as one byte per character.
		/// </summary>
		private List<byte> data = new List<byte>();
		public bool IsEnabled = true;
		public bool IsReadonly = false;
		public List<IOLData> DataList = new List<IOLData>();

		public override string ToString()
		{
			return StringData;
		}

		public void OnChanged()
		{
			Changed?.Invoke();
		}

		public void SetData(IOLDataType type, object Data)
		{
			// On failure the previous bytes stay in place and only isError changes; a wrong object
			// type makes a cast throw, which the catch turns into an error.
			isError = false;
			List<byte> dataBytes = new List<byte>();
			try
			{
				switch (type)
				{
					case IOLDataType.hexar:
					case IOLDataType.arr:
					case IOLDataType.hex:
						dataBytes = (List<byte>)Data;
						break;
					case IOLDataType.str:
						string data = (string)Data;
						for (int i = 0; i < data.Length; i++)
						{
							char character = data[i];
							// The cast keeps only the low 8 bits of each character.
							dataBytes.Add((byte)character);
						}
						break;
					case IOLDataType.bin:
						dataBytes = IOLDataTypeExtensions.ToByteArray((BitArray)Data);
						break;
					case IOLDataType.Bool:
						if ((bool)Data == true)
						{
							// True is stored as 255, but GetData reads any nonzero byte as true.
							dataBytes.Add(255);
						}
						else
						{
							dataBytes.Add(0);
						}
						break;
					case IOLDataType.uint8:
						dataBytes.Add((byte)Data);
						break;
					case IOLDataType.int8:
						dataBytes.Add((byte)(sbyte)Data);
						break;
					case IOLDataType.uint16:
						// BitConverter writes in host order, so reversing gives big-endian on a
						// little-endian host, e.g. 0x1234 becomes 12 34.
						dataBytes.AddRange(BitConverter.GetBytes((ushort)Data).Reverse());
						break;
					case IOLDataType.int16:
						dataBytes.AddRange(BitConverter.GetBytes((short)Data).Reverse());
						break;
					case IOLDataType.uint32:
						dataBytes.AddRange(BitConverter.GetBytes((uint)Data).Reverse());
						break;
					case IOLDataType.int32:
						dataBytes.AddRange(BitConverter.GetBytes((int)Data).Reverse());
						break;
					case IOLDataType.uint64:
						dataBytes.AddRange(BitConverter.GetBytes((ulong)Data).Reverse());
						break;
					case IOLDataType.int64:
						dataBytes.AddRange(BitConverter.GetBytes((long)Data).Reverse());
						break;
				}
				// Shorter values get leading zeros, e.g. uint8 7 with length 4 becomes 00 00 00
				// 07, and text gets trailing ones. Longer values fail the check below.
				if (fixedByteLength != 0 && dataBytes.Count < fixedByteLength)
				{
					int padCount = fixedByteLength - dataBytes.Count;
					for (int i = 0; i < padCount; i++)
					{
						dataBytes.Insert(type == IOLDataType.str ? dataBytes.Count : 0, 0);
					}
				}
				if (dataBytes == null || fixedByteLength != 0 && dataBytes.Count != fixedByteLength)
				{
					isError = true;
				}
				else
				{
					data = dataBytes;
				}
			}
			catch
			{
				isError = true;
			}
		}

		public void SetDataFromString(IOLDataType type, string DataString)
		{
			// Empty text clears the value without applying FixedByteLength and without resetting
			// isError.
			if (DataString == "")
			{
				data = new List<byte>();
				return;
			}
			object Data;

			// Parse failures such as bool.Parse("yes") or byte.Parse("300") throw to the caller
			// instead of setting isError.
			switch (type)
			{
				case IOLDataType.hexar:
				case IOLDataType.arr:
				case IOLDataType.hex:
					Data = StringToByteList(DataString, type);
					break;
				case IOLDataType.bin:
					Data = StringToBitArray(DataString);
					break;
				case IOLDataType.str:
					Data = DataString;
					break;
				case IOLDataType.Bool:
					Data = bool.Parse(DataString);
					break;
				case IOLDataType.int8:
					Data = sbyte.Parse(DataString);
					break;
				case IOLDataType.uint8:
					Data = byte.Parse(DataString);
					break;
				case IOLDataType.int16:
					Data = Int16.Parse(DataString);
					break;
				case IOLDataType.uint16:
					Data = UInt16.Parse(DataString);
					break;
				case IOLDataType.int32:
					Data = Int32.Parse(DataString);
					break;
				case IOLDataType.uint32:
					Data = UInt32.Parse(DataString);
					break;
				case IOLDataType.int64:
					Data = Int64.Parse(DataString);
					break;
				case IOLDataType.uint64:
					Data = UInt64.Parse(DataString);
					break;
				default:
					throw new InvalidProgramException();
			}
			SetData(type, Data);
		}

		public object GetData(IOLDataType type)
		{
			// Fixed-size types need the stored length to match exactly, so reading uint16 from
			// three bytes throws here.
			if (!IsTypeToGet(type)) throw new InvalidProgramException();
			switch (type)
			{
				case IOLDataType.hexar:
				case IOLDataType.arr:
				case IOLDataType.hex:
					return data;
				case IOLDataType.bin:
					return new BitArray(data.ToArray());
				case IOLDataType.Bool:
					return (data[0] == 0) ? false : true;
				case IOLDataType.uint8:
					return data[0];
				case IOLDataType.int8:
					return (sbyte)data[0];
				case IOLDataType.uint16:
					List<byte> tempListUInt16 = new List<byte>(data);
					tempListUInt16.Reverse();
					return BitConverter.ToUInt16(tempListUInt16.ToArray(), 0);
				case IOLDataType.int16:
					List<byte> tempListInt16 = new List<byte>(data);
					tempListInt16.Reverse();
					return BitConverter.ToInt16(tempListInt16.ToArray(), 0);
				case IOLDataType.uint32:
					List<byte> tempListUInt32 = new List<byte>(data);
					tempListUInt32.Reverse();
					return BitConverter.ToUInt32(tempListUInt32.ToArray(), 0);
				case IOLDataType.int32:
					List<byte> tempListInt32 = new List<byte>(data);
					tempListInt32.Reverse();
					return BitConverter.ToInt32(tempListInt32.ToArray(), 0);
				case IOLDataType.uint64:
					List<byte> tempListUInt64 = new List<byte>(data);
					tempListUInt64.Reverse();
					return BitConverter.ToUInt64(tempListUInt64.ToArray(), 0);
				case IOLDataType.int64:
					List<byte> tempListInt64 = new List<byte>(data);
					tempListInt64.Reverse();
					return BitConverter.ToInt64(tempListInt64.ToArray(), 0);
				case IOLDataType.str:
					string retVal = "";
					// One trailing zero is removed for the loop and put back afterwards, so the
					// stored bytes are unchanged once the call returns.
					bool zeroFlag = (data[data.Count - 1] == 0);
					if (zeroFlag)
					{
						data.RemoveAt(data.Count - 1);
					}
					foreach (byte character in data)
					{
						// Text ends at the first zero byte, so padding added for a fixed length
						// does not show up in the result.
						if (character == 0)
						{
							break;
						}
						retVal += ((char)character).ToString();
					}
					if (zeroFlag)
					{
						data.Add(0);
					}
					return retVal;
				default:
					throw new InvalidProgramException();
			}
		}

		public string GetDataString(IOLDataType type)
		{
			isError = false;
			// Returning early keeps the one-byte and text decoders from indexing an empty list.
			if (data.Count == 0)
			{
				return "";
			}
			switch (type)
			{
				case IOLDataType.hexar:
				case IOLDataType.arr:
				case IOLDataType.hex:
					return ByteListToString(data, type);
				case IOLDataType.bin:
					return BitArrayToString(new BitArray(data.ToArray()));
				default:
					// Integer and Bool types fall through to GetData, so a length that does not
					// match the type throws there.
					return GetData(type).ToString() ?? throw new InvalidProgramException();
			}
		}

		public bool IsTypeToGet(IOLDataType type)
		{
			switch (type)
			{
				case IOLDataType.hexar:
				case IOLDataType.arr:
				case IOLDataType.hex:
				case IOLDataType.str:
				case IOLDataType.bin:
					return true;
				case IOLDataType.int8:
				case IOLDataType.uint8:
				case IOLDataType.Bool:
					// Variable-length formats are always readable; one-byte types need exactly one
					// stored byte.
					if (data.Count == 1) return true;
					break;
				case IOLDataType.int16:
				case IOLDataType.uint16:
					if (data.Count == 2) return true;
					break;
				case IOLDataType.int32:
				case IOLDataType.uint32:
					if (data.Count == 4) return true;
					break;
				case IOLDataType.int64:
				case IOLDataType.uint64:
					if (data.Count == 8) return true;
					break;
			}
			return false;
		}

		private List<IOLDataType> GetTypeList()
		{
			List<IOLDataType> typeList = new List<IOLDataType>();
			// Collects every enum value that IsTypeToGet accepts for the current number of bytes.
			foreach (IOLDataType type in Enum.GetValues(typeof(IOLDataType)))
			{
				if (IsTypeToGet(type)) typeList.Add(type);
			}
			return typeList;
		}

		public static List<byte> StringToByteList(string sbytes, IOLDataType type)
		{
			List<byte> retVal = new List<byte>();
			if (sbytes != "")
			{
				// Formats other than hex separate bytes with colons, while hex text is split into
				// pairs of characters.
				IEnumerable<string> sbytesArray = type != IOLDataType.hex
					? sbytes.Split(':')
					: sbytes.SplitToChunks(2);

				foreach (string sbyte_i in sbytesArray)
				{
					// Skips the prefix that ByteListToString puts in front of hex text, so that
					// output can be parsed again.
					if (sbyte_i == "0x" || sbyte_i == "0X") { continue; }
					// arr parses decimal, e.g. "10:255", and the other formats parse hex, e.g.
					// "0A:FF" or "0x0AFF".
					retVal.Add(type == IOLDataType.arr
						? byte.Parse(sbyte_i)
						: byte.Parse(sbyte_i, System.Globalization.NumberStyles.HexNumber));
				}
			}
			return retVal;
		}

		public static string ByteListToString(IList<byte> bytes, IOLDataType type)
		{
			string retVal = "";
			foreach (byte b in bytes)
			{
				// For bytes 10 and 255 this gives "10:255" for arr, "0a:ff:" for hexar and "0aff"
				// for hex before trimming and uppercasing.
				retVal += type == IOLDataType.arr ? b.ToString() : string.Format("{0:x2}", b);
				retVal += type == IOLDataType.hex ? "" : ":";
			}
			// cut last ":"
			if (retVal != "" && type != IOLDataType.hex)
			{
				retVal = retVal.Remove(retVal.Length - 1);
			}
			retVal = retVal.ToUpper();
			// Only hex gets the "0x" prefix, giving "0x0AFF" for the example above.
			return type != IOLDataType.hex ? retVal : "0x" + retVal;
		}

		public static BitArray StringToBitArray(string sbits)
		{
			List<byte> byteList = new List<byte>();
			if (sbits != "")
			{
				foreach (string str_b in sbits.Split(':'))
				{
					// Each colon-separated group is read in base 2, e.g. "10100101" becomes 0xA5.
					byteList.Add(Convert.ToByte(str_b, 2));
				}
			}
			// BitArray puts the lowest bit of the first byte at index 0.
			return new BitArray(byteList.ToArray());
		}

		public static string BitArrayToString(BitArray bits)
		{
			Dictionary<char, string> nibbleDictionary = new Dictionary<char, string>
			{
				{'0', "0000"},
				{'1', "0001"},
				{'2', "0010"},
				{'3', "0011"},
				{'4', "0100"},
				{'5', "0101"},
				{'6', "0110"},
				{'7', "0111"},
				{'8', "1000"},
				{'9', "1001"},
				{'a', "1010"},
				{'b', "1011"},
				{'c', "1100"},
				{'d', "1101"},
				{'e', "1110"},
				{'f', "1111"},
			};
			string retVal = "";
			// Each byte is written as two hex digits and each digit is mapped to four binary
			// digits, most significant bit first, e.g. 0xA5 gives "a5" and then "10100101".
			foreach (byte b in IOLDataTypeExtensions.ToByteArray(bits))
			{
				string strB = string.Format("{0:x2}", b);
				char[] nibbles = strB.ToCharArray();
				retVal += nibbleDictionary[nibbles[0]] + nibbleDictionary[nibbles[1]] + ":";
			}
			// Drops the trailing colon, which leaves groups such as "10100101:00000001".
			if (retVal != "") { retVal = retVal.Remove(retVal.Length - 1); }
			return retVal;
		}
	}
}
