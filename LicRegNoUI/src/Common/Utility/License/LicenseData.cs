using System;
using System.Collections.Generic;
using System.Text;

namespace Common.Utility.License
{
    /// <summary>
    /// LicenseData
    /// </summary>
    public class LicenseData
    {
        Dictionary<string, byte[]> m_List = new Dictionary<string, byte[]>();

        /// <summary>
        /// LicenseData
        /// </summary>
        /// <param name="Image">Image</param>
		public LicenseData(byte[] Image)
        {
            int i_length = Image.Length;
            int index = 0;
            while (index < i_length)
            {
                if (index + 4 > i_length)
                    break;
                int l = BitConverter.ToInt32(Image, index) * 2;

                index += 4;
                if (index + l > i_length)
                    break;

                var key = Encoding.Unicode.GetString(Image, index, l);
                index += l;

                l = BitConverter.ToInt32(Image, index);
                index += 4;
                if (index + l > i_length)
                    break;

                var item = new byte[l];
                Array.Copy(Image, index, item, 0, l);
                m_List[key] = item;
                index += l;
            }
        }

        /// <summary>
        /// Read bool Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
		public bool ReadBool(string name)
        {
            return BitConverter.ToBoolean(this._ReadBytes(name), 0);
        }
        /// <summary>
        /// Read char Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public char ReadChar(string name)
        {
            return BitConverter.ToChar(this._ReadBytes(name), 0);
        }
        /// <summary>
        /// Read byte Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public byte ReadByte(string name)
        {
            return this._ReadBytes(name)[0];
        }
        /// <summary>
        /// Read sbyte Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public sbyte ReadSByte(string name)
        {
            return (sbyte)this._ReadBytes(name)[0];
        }
        /// <summary>
        /// Read short Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public short ReadInt16(string name)
        {
            return BitConverter.ToInt16(this._ReadBytes(name), 0);
        }
        /// <summary>
        /// Read ushort Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public ushort ReadUInt16(string name)
        {
            return BitConverter.ToUInt16(this._ReadBytes(name), 0);
        }
        /// <summary>
        /// Read int Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public int ReadInt32(string name)
        {
            return BitConverter.ToInt32(this._ReadBytes(name), 0);
        }
        /// <summary>
        /// Read uint Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public uint ReadUInt32(string name)
        {
            return BitConverter.ToUInt32(this._ReadBytes(name), 0);
        }
        /// <summary>
        /// Read long Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public long ReadInt64(string name)
        {
            return BitConverter.ToInt64(this._ReadBytes(name), 0);
        }
        /// <summary>
        /// Read ulong Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public ulong ReadUInt64(string name)
        {
            return BitConverter.ToUInt64(this._ReadBytes(name), 0);
        }
        /// <summary>
        /// Read float Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public float ReadSingle(string name)
        {
            return BitConverter.ToSingle(this._ReadBytes(name), 0);
        }
        /// <summary>
        /// Read double Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public double ReadDouble(string name)
        {
            return BitConverter.ToDouble(this._ReadBytes(name), 0);
        }
        /// <summary>
        /// Read decimal Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public decimal ReadDecimal(string name)
        {
            byte[] buf = this._ReadBytes(name);
            return new decimal(new int[] {
            BitConverter.ToInt32(buf, 0),
            BitConverter.ToInt32(buf, 4),
            BitConverter.ToInt32(buf, 8),
            BitConverter.ToInt32(buf, 12)
            });
        }
        /// <summary>
        /// Read string Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public string ReadString(string name)
        {
            return Encoding.Unicode.GetString(this._ReadBytes(name));
        }
        public byte[] _ReadBytes(string name)
        {
            return m_List[name];
        }
        /// <summary>
        /// Read byte[] Item (copy)
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key (copy)</returns>
        public byte[] ReadBytes(string name)
        {
            return (byte[])this._ReadBytes(name).Clone();
        }
        /// <summary>
        /// Read DateTime Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public DateTime ReadDateTime(string name)
        {
            return DateTime.FromBinary(BitConverter.ToInt64(this._ReadBytes(name), 0));
        }

        /// <summary>
        /// Read Guid Item
        /// </summary>
        /// <param name="name">Read Key</param>
        /// <returns>Value of Key</returns>
        public Guid ReadGuid(string name)
        {
            return new Guid(this._ReadBytes(name));
        }
    }
}
