/*
 * Holds one device setup image (unit name, data length, raw bytes, four version bytes) and saves
 * or loads it as a whole with BinaryFormatter. Loading goes through a binder that limits which
 * types the file may name. setupDataLen, not the list's size, sets how many bytes the CRC check,
 * the profile parser and the packet builder use. GetSetup and GetFirmware both wrap a payload in
 * an 8-byte header (0x55, 0xAA, two kind bytes, four length bytes) and zero-pad the result to a
 * whole number of chunks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.Serialization;

namespace MelvoLia
{
    [Serializable]
    public class SetupInfo
    {
        /// <summary>
        /// GetFirmware compares these values with byte 12 of the firmware image to set its
        /// bootLoader flag.
        /// </summary>
        private const int BOOT_LOADER_RRC = 36;
        private const int BOOT_LOADER_1216H = 38;
        private const int BOOT_LOADER_1267 = 40;
        public string unitName = String.Empty;
        public ushort setupDataLen = 0;
        public List<byte> setupData = new List<byte>();
        public byte[] SWversion = new byte[4];

        /// <summary>
        /// Bound names other than SetupInfo or a List&lt;byte&gt; raise SerializationException, so
        /// a file naming any other type fails to load.
        /// </summary>
        private sealed class SetupInfoBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(SetupInfo).FullName)
                {
                    return typeof(SetupInfo);
                }
                if (typeName != null && typeName.StartsWith("System.Collections.Generic.List`1[[System.Byte,", StringComparison.Ordinal))
                {
                    return typeof(List<byte>);
                }
                throw new SerializationException("Unexpected type in setup file: " + typeName);
            }
        }

        /// <summary>
        /// FileMode.Create makes a new file or truncates an existing one before writing.
        /// </summary>
        public void serialize(string fileName)
        {
            FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            formatter.Serialize(fileStream, this);
            fileStream.Close();
        }

        public static SetupInfo deSerialize(string fileName)
        {
            try
            {
                using FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The binder has to be set before Deserialize runs, or the type filter has no
                // effect.
                formatter.Binder = new SetupInfoBinder();
                SetupInfo setupInfo = (SetupInfo)formatter.Deserialize(fileStream);
                fileStream.Close();
                return setupInfo;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// The CRC sits in the last two of the first setupDataLen bytes, read in machine byte order
        /// and checked against crc16.calcCRC16 over the bytes before it. With setupDataLen 140,
        /// bytes 0..137 are summed and compared with bytes 138..139. Any length under 2 returns
        /// false.
        /// </summary>
        public bool isCrcValid()
        {
            byte[] setupDataArray = setupData.ToArray();
            if (setupDataLen >= 2)
            {
                ushort crc = BitConverter.ToUInt16(setupDataArray, setupDataLen - 2);
                if (crc16.calcCRC16(setupDataArray, setupDataLen - 2) == crc)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads five 28-byte slots (5 × 28 = 140) and returns their names; any other length gives
        /// null. Slots without a marker stay null, and selected is left unchanged when no slot is
        /// marked 33, 67.
        /// </summary>
        public string[] parseProfileData( ref int selected)
        {
            string[] profiles = new string[5];
            if (setupDataLen != 140)
            {
                return null;//only default setup are currently suppported
            }
            int index = 0;
            for (int i = 0; i < 5; i++)
            {
                // A slot counts only if its first two bytes are 0x34, 0x12 or 33, 67; the second
                // pair also marks it as selected.
                if (((setupData[index] == 0x34) && (setupData[index+1] == 0x12)) ||
                    ((setupData[index] == 33) && (setupData[index+1] == 67)))
                {
                    if ((setupData[index] == 33) && (setupData[index + 1] == 67))
                    {
                        // selected is 1-based, so the third slot gives 3; if several slots carry
                        // the mark, the last one wins.
                        selected = (i+1);
                    }
                    // The name is the 25 ASCII bytes after the two marker bytes, cut at the first
                    // zero byte below.
                    profiles[i] = Encoding.ASCII.GetString(setupData.ToArray(), index + 2, 25);
                    //parse out termination
                    for (int j = 0; j < profiles[i].Length; j++)
                    {
                        if (profiles[i][j] == 0)
                        {
                            profiles[i] = profiles[i].Substring(0, j);
                            break;
                        }
                    }


                }
                index += 28;
            }

            return profiles;
        }

        /// <summary>
        /// Each group of outLen bytes becomes one chunk. A length that is not a multiple of 8 is
        /// lowered by one, so 65 becomes 64.
        /// </summary>
        public static byte[] GetSetup(short outLen, SetupInfo setupInfo)
        {
            try
            {
                //count should be in bytes[] device doesn't support alignment of new packet size other then *8, need to pad pad
                if ((outLen % 8) != 0)
                {
                    outLen--;
                }

                long realSetupDataLen = (setupInfo.setupDataLen + 8);
                long arrayLength;
                // When header plus data fills whole chunks exactly, no padding is added.
                if ((realSetupDataLen % outLen) == 0)//can be an issue if length of setup data in an integer multiply of out length - the reminder will be the CRC!!
                {
                    arrayLength = realSetupDataLen;
                }
                else
                {
                    // Rounds up to whole chunks: with setupDataLen 140 and outLen 64, 148 bytes
                    // become 3 × 64 = 192, and the last 44 bytes stay zero.
                    arrayLength = ((realSetupDataLen / outLen) + 1) * outLen;
                }

                byte[] output = new byte[arrayLength];
                output[0] = 0x55;
                output[1] = 0xAA;
                // Kind bytes 4, 251 here; GetFirmware writes 1, 254.
                output[2] = 4;
                output[3] = 251;

                //copy lemgth;
                byte[] dataLen = BitConverter.GetBytes((uint)setupInfo.setupDataLen);
                // Bytes 4..7 hold the payload length as a uint in machine byte order; the header
                // itself is not counted.
                Buffer.BlockCopy(dataLen, 0, output, 4, dataLen.Length);

                //copy data
                Buffer.BlockCopy(setupInfo.setupData.ToArray(), 0, output, 8, setupInfo.setupDataLen);
                return output;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same framing as GetSetup. Unlike GetSetup, failures are not thrown: msg gets the
        /// exception text and null is returned. An image shorter than 13 bytes fails at the byte-12
        /// check in this way.
        /// </summary>
        public static byte[] GetFirmware(short chunkSize, byte[] prg, ref bool bootLoader, ref string msg)
        {
            bootLoader = false;
            try
            {
                //count should be in bytes[] device doesn't support alignment of new packet size other then *8, need to pad pad
                if ((chunkSize % 8) != 0)
                {
                    chunkSize--;
                }

                long realLen = (prg.Length + 8);
                long arrayLength;
                if ((realLen % chunkSize) == 0)//can be an issue if length of setup data in an integer multiply of out length - the reminder will be the CRC!!
                {
                    arrayLength = realLen;
                }
                else
                {
                    arrayLength = ((realLen / chunkSize) + 1) * chunkSize;
                }

                byte[] output = new byte[arrayLength];
                output[0] = 0x55;
                output[1] = 0xAA;
                output[2] = 1;
                output[3] = 254;

                //copy lemgth;
                byte[] dataLen = BitConverter.GetBytes((uint)prg.Length);
                Buffer.BlockCopy(dataLen, 0, output, 4, dataLen.Length);
                if ((prg[12] == BOOT_LOADER_RRC) ||
                    (prg[12] == BOOT_LOADER_1216H) ||
                    (prg[12] == BOOT_LOADER_1267))
                {
                    bootLoader = true;
                }
                //copy data
                Buffer.BlockCopy(prg, 0, output, 8, prg.Length);
                return output;
            }
            catch (Exception ex)
            {
                msg = "GetFirmware Exception: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and hands it to the byte-array overload. Open or read
        /// errors come back as null with msg set, and the finally block closes reader and stream on
        /// every path.
        /// </summary>
        public static byte[] GetFirmware(short chunkSize, string FilePath, ref bool bootLoader, ref string msg)
        {
            FileStream fileStream = null;
            BinaryReader reader = null;
            bootLoader = false;
            try
            {
                fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
                reader = new BinaryReader(fileStream);
                byte[] prg = reader.ReadBytes((int)fileStream.Length);
                return GetFirmware(chunkSize, prg, ref bootLoader, ref msg);
            }
            catch (Exception ex)
            {
                msg = "GetFirmware Exception: " + ex.Message;
                return null;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }

        }

        /// <summary>
        /// Parses dta as a decimal ushort and writes its two bytes, in machine byte order, over
        /// setupData at index; removing and then inserting two bytes keeps the list length
        /// unchanged. Text that does not parse, a value above 65535, or an index that leaves fewer
        /// than two bytes makes this throw.
        /// </summary>
        public static void SetUInt16(ref SetupInfo setupInfo, int index, string dta)
        {
            try
            {
                byte[] convertedByteArray = BitConverter.GetBytes(Convert.ToUInt16(dta));
                setupInfo.setupData.RemoveRange(index, convertedByteArray.Length);
                setupInfo.setupData.InsertRange(index, convertedByteArray);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
