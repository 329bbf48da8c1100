/*
 * Container chunk whose 12-byte header (code, size, list code) is followed by its children; Write
 * emits that header and then calls each child's Write, which seeks to the child's own offset.
 * Sizes must be brought up to date before CalcOffset, since offsets are derived from them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace AVIFix
{
    class ContainerChunk : BaseChunk
    {
        private List<BaseChunk> m_List;

        protected UInt32 m_ListFCC;

        public UInt32 ListFCC { get { return m_ListFCC; } }

        public List<BaseChunk> Chunks { get { return m_List; } }

        public ContainerChunk(Int64 offset, UInt32 fcc, UInt32 size, UInt32 listfcc)
            : base(offset, fcc, size)
        {
            m_List = new List<BaseChunk>();
            m_ListFCC = listfcc;
        }

        public override void Write(BinaryWriter writer)
        {
            writer.BaseStream.Seek(m_Offset, SeekOrigin.Begin);
            writer.Write(m_FCC);
            writer.Write(m_Size);
            writer.Write(m_ListFCC);
            writer.Flush();

            for (int i = 0; i < m_List.Count; i++)
            {
                m_List[i].Write(writer);
            }
        }

        public void Add(BaseChunk chunk)
        {
            m_List.Add(chunk);
        }

        /// <summary>
        /// Recomputes sizes bottom-up: children of sizes 5 and 10 give 4 + (8+6) + (8+10) = 36.
        /// </summary>
        public void UpdateSize()
        {
            m_Size = 4; //4 to listfcc
            for (int i = 0; i < m_List.Count; i++)
            {
                //再帰的にサイズを再調整
                if (m_List[i] is ContainerChunk)
                    ((ContainerChunk)m_List[i]).UpdateSize();

                m_Size += 8 + BaseChunk.Round2(m_List[i].Size);
            }
        }

        /// <summary>
        /// Offsets are assigned depth-first, with children starting 12 bytes after the container;
        /// the container itself adds no padding.
        /// </summary>
        public override void CalcOffset(ref Int64 offset)
        {
            m_Offset = offset;
            offset += 12; //size + fcc + listfcc

            for (int i = 0; i < m_List.Count; i++)
            {
                m_List[i].CalcOffset(ref offset);
            }
        }

        /// <summary>
        /// Same sum without recursion, so nested containers must already hold their sizes.
        /// </summary>
        public void UpdateSizeSelf()
        {
            m_Size = 4; //4 to listfcc
            for (int i = 0; i < m_List.Count; i++)
            {
                m_Size += 8 + BaseChunk.Round2(m_List[i].Size);
            }
        }

        /// <summary>
        /// Adds to the size unpadded and without touching the children.
        /// </summary>
        public void IncSize(UInt32 size)
        {
            m_Size += size;
        }


        public override string ToString()
        {
            Byte[] fcc = BitConverter.GetBytes(m_FCC);
            Byte[] listfcc = BitConverter.GetBytes(m_ListFCC);
            return string.Format("{0} {1} {2}", Encoding.ASCII.GetString(fcc), m_Size, Encoding.ASCII.GetString(listfcc));
        }
    }
}
