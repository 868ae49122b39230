using System;

namespace Cyteza.cEMI
{
    /// <summary>
    /// One cEMI frame as bytes, with access to the fields of the device management (property) services
    /// and the conversion from and to the EMI2 frames a driver host uses.
    /// </summary>
    /// <remarks>
    /// Property frame: &lt;message code&gt; &lt;IOT 2&gt; &lt;OI&gt; &lt;PID&gt; &lt;NoE:4|SIx:12&gt; &lt;data&gt;.
    /// L_Data frame: &lt;message code&gt; &lt;add-info length&gt; &lt;add-info&gt; &lt;ctrl1&gt; &lt;ctrl2&gt; &lt;source 2&gt; &lt;destination 2&gt; &lt;length&gt; &lt;TPDU&gt;.
    /// </remarks>
    public class cEmiTelegram
    {
        /// <summary>
        ///  Message codes of the device management services.
        /// </summary>
        public enum cEmiService : byte
        {
            /// <summary>M_Reset.req</summary>
            DEVICE_RESET_REQUEST = 0xF1,
            /// <summary>M_PropWrite.req</summary>
            DEVICE_PROPERTY_VALUE_WRITE = 0xF6,
            /// <summary>M_PropRead.req</summary>
            DEVICE_PROPERTY_VALUE_READ = 0xFC
        }

        /// <summary>
        ///  Timeouts in seconds.
        /// </summary>
        public class Timeouts
        {
            /// <summary>Time to wait for the confirmation of a request.</summary>
            public const int REQUEST_TO_CONFIRM = 10;
        }

        private const byte L_DATA_REQ = 0x11;
        private const byte L_DATA_CON = 0x2E;
        private const byte L_DATA_IND = 0x29;
        private const byte L_BUSMON_IND = 0x2B;
        private const byte L_SYSBROADCAST_REQ = 0x4C;
        private const byte L_SYSBROADCAST_CON = 0x15;
        // ctrl1 bit 4 clear marks a system broadcast
        private const byte BROADCAST_TYPE = 0x10;

        protected byte[] m_abyData;

        public cEmiTelegram()
        {
            m_abyData = new byte[0];
        }

        public cEmiTelegram(int nLength)
        {
            m_abyData = new byte[nLength];
        }

        public cEmiTelegram(byte[] abyData)
        {
            // Throws on null, which callers reading a timed out reply rely on.
            if (abyData == null)
                throw new ArgumentNullException("abyData");
            m_abyData = abyData;
        }

        #region properties

        public byte[] Data
        {
            get { return m_abyData; }
            set { m_abyData = value; }
        }

        public int Length
        {
            get { return m_abyData.Length; }
        }

        public cEmiService Service
        {
            get { return (cEmiService)m_abyData[0]; }
            set { m_abyData[0] = (byte)value; }
        }

        /// <summary>Interface object type (big-endian).</summary>
        public ushort IOT
        {
            get { return (ushort)((m_abyData[1] << 8) | m_abyData[2]); }
            set
            {
                m_abyData[1] = (byte)(value >> 8);
                m_abyData[2] = (byte)value;
            }
        }

        /// <summary>Object instance.</summary>
        public byte OI
        {
            get { return m_abyData[3]; }
            set { m_abyData[3] = value; }
        }

        /// <summary>Property id.</summary>
        public byte PID
        {
            get { return m_abyData[4]; }
            set { m_abyData[4] = value; }
        }

        /// <summary>Number of elements, the high 4 bits of byte 5.</summary>
        public byte NoE
        {
            get { return (byte)(m_abyData[5] >> 4); }
            set { m_abyData[5] = (byte)(((value & 0x0F) << 4) | (m_abyData[5] & 0x0F)); }
        }

        /// <summary>Start index, 12 bits across bytes 5 and 6.</summary>
        public ushort SIx
        {
            get { return (ushort)(((m_abyData[5] & 0x0F) << 8) | m_abyData[6]); }
            set
            {
                m_abyData[5] = (byte)((m_abyData[5] & 0xF0) | ((value >> 8) & 0x0F));
                m_abyData[6] = (byte)value;
            }
        }

        /// <summary>The property value: the bytes after the 7-byte property header.</summary>
        public byte[] PropertyData
        {
            get
            {
                int nLength = Math.Max(0, m_abyData.Length - 7);
                byte[] abyValue = new byte[nLength];
                Array.Copy(m_abyData, 7, abyValue, 0, nLength);
                return abyValue;
            }
        }

        #endregion properties

        #region EMI2 conversion

        /// <summary>
        ///  Takes an EMI2 frame: [0] = number of bytes that follow, then
        ///  &lt;message code&gt; &lt;ctrl&gt; &lt;source 2&gt; &lt;destination 2&gt; &lt;NPCI&gt; &lt;TPDU&gt;.
        /// </summary>
        public void InitializeFromEmi2Frame(byte[] abyEmi2)
        {
            byte byCode = abyEmi2[1];
            byte byCtrl = abyEmi2[2];
            byte byNpci = abyEmi2[7];
            int nLength = byNpci & 0x0F;

            if (byCode == L_SYSBROADCAST_REQ)
            {
                byCode = L_DATA_REQ;
                byCtrl &= unchecked((byte)~BROADCAST_TYPE);
            }

            m_abyData = new byte[10 + nLength];
            m_abyData[0] = byCode;
            m_abyData[1] = 0;                       // no additional info
            m_abyData[2] = byCtrl;
            m_abyData[3] = (byte)(byNpci & 0xF0);   // address type and hop count
            Array.Copy(abyEmi2, 3, m_abyData, 4, 4); // source and destination
            m_abyData[8] = (byte)nLength;
            Array.Copy(abyEmi2, 8, m_abyData, 9, nLength + 1);
        }

        /// <summary>
        ///  The frame as EMI2, [0] holding the number of bytes that follow.
        /// </summary>
        public byte[] GetEmi2Frame()
        {
            byte byCode = m_abyData[0];
            int nAddInfo = m_abyData[1];
            int nFrame = 2 + nAddInfo;
            byte[] abyEmi2;

            if (byCode == L_DATA_REQ || byCode == L_DATA_CON || byCode == L_DATA_IND)
            {
                byte byCtrl = m_abyData[nFrame];
                int nLength = m_abyData[nFrame + 6];

                if ((byCtrl & BROADCAST_TYPE) == 0 && byCode != L_DATA_IND)
                {
                    byCode = (byCode == L_DATA_REQ) ? L_SYSBROADCAST_REQ : L_SYSBROADCAST_CON;
                    byCtrl |= BROADCAST_TYPE;
                }

                abyEmi2 = new byte[9 + nLength];
                abyEmi2[0] = (byte)(nLength + 8);
                abyEmi2[1] = byCode;
                abyEmi2[2] = byCtrl;
                Array.Copy(m_abyData, nFrame + 2, abyEmi2, 3, 4);
                abyEmi2[7] = (byte)((m_abyData[nFrame + 1] & 0xF0) | (nLength & 0x0F));
                Array.Copy(m_abyData, nFrame + 7, abyEmi2, 8, nLength + 1);
            }
            else if (byCode == L_BUSMON_IND)
            {
                // status and timestamp come from the additional info types 03 and 04
                byte byStatus = 0;
                byte[] abyTimestamp = new byte[2];
                for (int i = 2; i + 1 < nFrame; i += 2 + m_abyData[i + 1])
                {
                    if (m_abyData[i] == 0x03)
                        byStatus = m_abyData[i + 2];
                    else if (m_abyData[i] == 0x04)
                        Array.Copy(m_abyData, i + 2, abyTimestamp, 0, 2);
                }
                int nRaw = m_abyData.Length - nFrame;
                abyEmi2 = new byte[5 + nRaw];
                abyEmi2[0] = (byte)(4 + nRaw);
                abyEmi2[1] = byCode;
                abyEmi2[2] = byStatus;
                Array.Copy(abyTimestamp, 0, abyEmi2, 3, 2);
                Array.Copy(m_abyData, nFrame, abyEmi2, 5, nRaw);
            }
            else
            {
                abyEmi2 = new byte[m_abyData.Length + 1];
                abyEmi2[0] = (byte)m_abyData.Length;
                Array.Copy(m_abyData, 0, abyEmi2, 1, m_abyData.Length);
            }
            return abyEmi2;
        }

        #endregion EMI2 conversion
    }

    /// <summary>
    /// Holder of one cEMI telegram as it travels in a service body.
    /// </summary>
    public class cEmiData
    {
        protected cEmiTelegram m_cEmiTel = new cEmiTelegram();

        public cEmiData()
        {
        }

        public byte[] Data
        {
            get { return m_cEmiTel.Data; }
            set { m_cEmiTel.Data = value; }
        }

        public cEmiTelegram cEmiTel
        {
            get { return m_cEmiTel; }
            set { m_cEmiTel = value; }
        }

        public cEmiTelegram GetcEmiTelegram()
        {
            return m_cEmiTel;
        }
    }
}
