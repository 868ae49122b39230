/*
 * Encodes and parses the fixed-layout blocks carried in EIBnet/IP frames: endpoint addresses,
 * connection request and response blocks, connection headers and the description blocks a device
 * reports. Most block types pair an instance ToProtocolRep with a static FromProtocolRep.
 * ToProtocolRep builds a fresh array that starts with the block's own length byte, and
 * FromProtocolRep reads the block at an offset inside a received buffer. Multi-byte numbers are
 * written and read big-endian by shifting bytes. The parsers check at most the length and type
 * bytes, and a buffer too short for the block ends in an IndexOutOfRangeException. The CRI and CRD
 * readers pick the tunneling subclass from the connection type byte before filling it in.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;

namespace Cyteza.EibnetIp.Types
{
    /// <summary>
    /// Host protocol address information: &lt;length 08&gt; &lt;host protocol&gt; &lt;IPv4 address 4&gt; &lt;port 2, big-endian&gt;.
    /// Ordered by address and port, so it can be the key of a sorted list.
    /// </summary>
    public class CHpai : IComparable
    {
        /// <summary>
        /// Fixed block length: one length byte, one protocol byte, four address bytes and two port
        /// bytes.
        /// </summary>
        public const byte HPAI_SIZE = 8;
        public const byte IPV4_UDP = 0x01;

        /// <summary>
        /// Defaults to UDP; FromProtocolRep overwrites it with whatever protocol byte was received,
        /// without checking it.
        /// </summary>
        protected byte m_byHostProtocol = IPV4_UDP;
        protected IPAddress m_IpAddress = new IPAddress(0);
        protected ushort m_usPortNumber;

        public IPAddress IpAddress
        {
            get { return m_IpAddress; }
            set { m_IpAddress = value; }
        }

        public ushort PortNumber
        {
            get { return m_usPortNumber; }
            set { m_usPortNumber = value; }
        }

        public byte[] ToProtocolRep()
        {
            // Only a 4-byte address fits at offset 2; CopyTo throws ArgumentException for the 16
            // bytes of an IPv6 address.
            byte[] abyData = new byte[HPAI_SIZE];
            abyData[0] = HPAI_SIZE;
            abyData[1] = m_byHostProtocol;
            m_IpAddress.GetAddressBytes().CopyTo(abyData, 2);
            // The port goes high byte first: 3671 (0x0E57) becomes 0x0E at byte 6 and 0x57 at byte
            // 7.
            abyData[6] = (byte)(m_usPortNumber >> 8);
            abyData[7] = (byte)m_usPortNumber;
            return abyData;
        }

        /// <summary>
        ///  Reads an HPAI at nOffset.
        /// </summary>
        public static CIpv4Hpai FromProtocolRep(byte[] abyData, int nOffset)
        {
            // Only the length byte is validated; the protocol byte is kept as read.
            if (abyData[nOffset] != HPAI_SIZE)
                throw new CytezaIpException("Invalid HPAI length " + abyData[nOffset]);
            byte[] abyAddr = new byte[4];
            Array.Copy(abyData, nOffset + 2, abyAddr, 0, 4);
            // The port is rebuilt big-endian, so bytes 0x0E 0x57 give 3671, and the int
            // constructor casts it back to ushort.
            CIpv4Hpai hpai = new CIpv4Hpai(new IPAddress(abyAddr), (abyData[nOffset + 6] << 8) | abyData[nOffset + 7]);
            hpai.m_byHostProtocol = abyData[nOffset + 1];
            return hpai;
        }

        public int CompareTo(object obj)
        {
            // A non-CHpai argument throws InvalidCastException here, and null fails when its
            // address is read.
            CHpai other = (CHpai)obj;
            byte[] abyThis = m_IpAddress.GetAddressBytes();
            byte[] abyOther = other.m_IpAddress.GetAddressBytes();
            for (int i = 0; i < abyThis.Length && i < abyOther.Length; i++)
            {
                if (abyThis[i] != abyOther[i])
                    return abyThis[i].CompareTo(abyOther[i]);
            }
            return m_usPortNumber.CompareTo(other.m_usPortNumber);
        }

        public override bool Equals(object obj)
        {
            // Equality follows the ordering, so two instances with the same address bytes and port
            // are equal even when their protocol bytes differ.
            return (obj is CHpai) && (CompareTo(obj) == 0);
        }

        public override int GetHashCode()
        {
            // The port is XORed into the address hash; the protocol byte is ignored here as it is
            // in Equals.
            return m_IpAddress.GetHashCode() ^ m_usPortNumber;
        }

        public override string ToString()
        {
            return m_IpAddress + ":" + m_usPortNumber;
        }
    }

    /// <summary>
    /// An IPv4/UDP HPAI.
    /// </summary>
    public class CIpv4Hpai : CHpai
    {
        public CIpv4Hpai()
        {
        }

        public CIpv4Hpai(IPAddress Address, int nPortNumber)
        {
            m_IpAddress = Address;
            m_usPortNumber = (ushort)nPortNumber;
        }

        /// <param name="nIpAddress">The address as <see cref="IPAddress(long)"/> takes it (see <see cref="IpFam.v4"/>).</param>
        /// <param name="nPortNumber">The port.</param>
        public CIpv4Hpai(uint nIpAddress, ushort nPortNumber)
        {
            m_IpAddress = new IPAddress((long)nIpAddress);
            m_usPortNumber = nPortNumber;
        }
    }

    /// <summary>
    /// The layout CRI and CRD share: &lt;length&gt; &lt;connection type&gt; &lt;type specific data&gt;.
    /// </summary>
    public class CConnectionTypeBlock
    {
        /// <summary>
        /// Set by subclass constructors and by ReadFrom; otherwise it keeps the enum's default
        /// value.
        /// </summary>
        protected ConnType m_ConnectionType;
        /// <summary>
        /// Holds the type-specific bytes after the two header bytes; it is empty by default, so a
        /// device management CRI encodes as exactly two bytes.
        /// </summary>
        protected byte[] m_abyExtra = new byte[0];

        public ConnType ConnectionType
        {
            get { return m_ConnectionType; }
        }

        public byte[] ToProtocolRep()
        {
            byte[] abyData = new byte[2 + m_abyExtra.Length];
            // The length byte counts the whole block including itself, so a tunneling CRI with two
            // extra bytes encodes as length 4.
            abyData[0] = (byte)abyData.Length;
            abyData[1] = (byte)m_ConnectionType;
            m_abyExtra.CopyTo(abyData, 2);
            return abyData;
        }

        protected void ReadFrom(byte[] abyData, int nOffset)
        {
            m_ConnectionType = (ConnType)abyData[nOffset + 1];
            // The extra length is the received length byte minus the two header bytes; a length
            // byte of 0 or 1 makes the size negative, and new throws OverflowException.
            m_abyExtra = new byte[abyData[nOffset] - 2];
            Array.Copy(abyData, nOffset + 2, m_abyExtra, 0, m_abyExtra.Length);
        }
    }

    /// <summary>
    /// Connection request information.
    /// </summary>
    public class CCri : CConnectionTypeBlock
    {
        public static CCri FromProtocolRep(byte[] abyData, int nOffset)
        {
            // A tunneling connection type gets CTunnelingCri so that TunnelingLayer is available;
            // any other type, including device management, yields a plain CCri. ReadFrom then
            // replaces the subclass defaults with the received bytes.
            CCri cri = ((ConnType)abyData[nOffset + 1] == ConnType.TUNNEL_CONNECTION) ? new CTunnelingCri() : new CCri();
            cri.ReadFrom(abyData, nOffset);
            return cri;
        }
    }

    /// <summary>
    /// Tunneling CRI: &lt;04&gt; &lt;04&gt; &lt;layer&gt; &lt;reserved&gt;.
    /// </summary>
    public class CTunnelingCri : CCri
    {
        public CTunnelingCri()
        {
            m_ConnectionType = ConnType.TUNNEL_CONNECTION;
            // The layer byte comes first, followed by a zero reserved byte; the layer defaults to
            // the link layer.
            m_abyExtra = new byte[] { (byte)TunnelingCytezaLayer.LinkLayer, 0x00 };
        }

        public TunnelingCytezaLayer TunnelingLayer
        {
            // Reads the first extra byte, so a parsed CRI whose length byte left no extra data
            // throws here.
            get { return (TunnelingCytezaLayer)m_abyExtra[0]; }
            set { m_abyExtra[0] = (byte)value; }
        }
    }

    /// <summary>
    /// Device management CRI: &lt;02&gt; &lt;03&gt;.
    /// </summary>
    public class CDeviceManagementCri : CCri
    {
        public CDeviceManagementCri()
        {
            m_ConnectionType = ConnType.DEVICE_MGMT_CONNECTION;
        }
    }

    /// <summary>
    /// Connection response data block.
    /// </summary>
    public class CCrd : CConnectionTypeBlock
    {
        public static CCrd FromProtocolRep(byte[] abyData, int nOffset)
        {
            // Same dispatch as CCri.FromProtocolRep: only the tunneling type gets the subclass
            // with IndAddress.
            CCrd crd = ((ConnType)abyData[nOffset + 1] == ConnType.TUNNEL_CONNECTION) ? new CTunnelingCrd() : new CCrd();
            crd.ReadFrom(abyData, nOffset);
            return crd;
        }
    }

    /// <summary>
    /// Tunneling CRD: &lt;04&gt; &lt;04&gt; &lt;individual address 2&gt;.
    /// </summary>
    public class CTunnelingCrd : CCrd
    {
        public CTunnelingCrd()
        {
            m_ConnectionType = ConnType.TUNNEL_CONNECTION;
            // Two zero address bytes until IndAddress is set or ReadFrom replaces the array.
            m_abyExtra = new byte[2];
        }

        /// <summary>The individual address the gateway assigned.</summary>
        public ushort IndAddress
        {
            // Big-endian, so extra bytes 0x11 0x05 read as 0x1105.
            get { return (ushort)((m_abyExtra[0] << 8) | m_abyExtra[1]); }
            set
            {
                m_abyExtra[0] = (byte)(value >> 8);
                m_abyExtra[1] = (byte)value;
            }
        }
    }

    /// <summary>
    /// The sequence counter of a connection; counts modulo 256.
    /// </summary>
    public class CSequenceCounter
    {
        protected byte m_byValue;

        public byte Value
        {
            get { return m_byValue; }
            set { m_byValue = value; }
        }

        public void Reset()
        {
            m_byValue = 0;
        }

        public void Inc()
        {
            // unchecked keeps 255 + 1 from throwing in a checked build and wraps the counter to 0.
            m_byValue = unchecked((byte)(m_byValue + 1));
        }
    }

    /// <summary>
    /// Connection header of tunneling and device configuration frames:
    /// &lt;04&gt; &lt;channel&gt; &lt;sequence&gt; &lt;reserved, or the status of an acknowledge&gt;.
    /// </summary>
    public class CConnectionHeader
    {
        public const byte HEADER_SIZE = 4;

        /// <summary>
        /// These are public fields, so callers set channel, sequence and status directly before
        /// calling ToProtocolRep.
        /// </summary>
        public byte CommunicationChannelId;
        public CSequenceCounter SequenceCounter = new CSequenceCounter();
        public byte Status;

        public byte[] ToProtocolRep()
        {
            // The size byte is always written as 4, whatever value was parsed.
            return new byte[] { HEADER_SIZE, CommunicationChannelId, SequenceCounter.Value, Status };
        }

        public static CConnectionHeader FromProtocolRep(byte[] abyData, int nOffset)
        {
            CConnectionHeader ch = new CConnectionHeader();
            // The length byte at nOffset is not checked; the three fields are read from the bytes
            // after it.
            ch.CommunicationChannelId = abyData[nOffset + 1];
            ch.SequenceCounter.Value = abyData[nOffset + 2];
            ch.Status = abyData[nOffset + 3];
            return ch;
        }
    }

    /// <summary>
    /// A MAC address.
    /// </summary>
    public class CMacAddr
    {
        protected byte[] m_abyAddress;

        public CMacAddr(byte[] abyAddress)
        {
            // Keeps the caller's array, so Address hands out that same array, and changing it
            // changes this address.
            m_abyAddress = abyAddress;
        }

        public byte[] Address
        {
            get { return m_abyAddress; }
        }

        /// <summary>
        ///  <see langword="true"/> if the given address equals this one.
        /// </summary>
        public bool CompareTo(byte[] abyAddress)
        {
            // Despite its name, this returns equality, not an ordering: null or a different length
            // gives false, and otherwise every byte must match.
            if (abyAddress == null || abyAddress.Length != m_abyAddress.Length)
                return false;
            for (int i = 0; i < m_abyAddress.Length; i++)
            {
                if (abyAddress[i] != m_abyAddress[i])
                    return false;
            }
            return true;
        }

        public override string ToString()
        {
            // BitConverter gives hyphen-separated hex such as 00-1A-2B-3C-4D-5E, and the hyphens
            // become colons.
            return BitConverter.ToString(m_abyAddress).Replace('-', ':');
        }
    }

    /// <summary>
    /// Device information DIB: &lt;36&gt; &lt;01&gt; &lt;medium&gt; &lt;status&gt; &lt;individual address 2&gt; &lt;installation id 2&gt;
    /// &lt;serial number 6&gt; &lt;multicast address 4&gt; &lt;MAC 6&gt; &lt;friendly name 30&gt;.
    /// </summary>
    public class CDeviceInformationDib
    {
        public const byte DIB_SIZE = 0x36;
        public const byte DEVICE_INFO = 0x01;
        private const int NAME_SIZE = 30;

        public byte KnxMedium = 0x02;
        public byte DeviceStatus;
        public ushort IndividualAddress;
        public ushort ProjectInstallationId;
        /// <summary>
        /// Six bytes are copied from here and six from MacAddress, so shorter arrays make
        /// ToProtocolRep throw.
        /// </summary>
        public byte[] SerialNumber = new byte[6];
        public IPAddress MulticastAddress = new IPAddress(0);
        public CMacAddr MacAddress = new CMacAddr(new byte[6]);
        public string DeviceFriendlyName = "";

        public byte[] ToProtocolRep()
        {
            // The array is fresh, so every byte not set below stays zero, including the padding
            // after a name shorter than 30 bytes.
            byte[] abyData = new byte[DIB_SIZE];
            abyData[0] = DIB_SIZE;
            abyData[1] = DEVICE_INFO;
            abyData[2] = KnxMedium;
            abyData[3] = DeviceStatus;
            abyData[4] = (byte)(IndividualAddress >> 8);
            abyData[5] = (byte)IndividualAddress;
            abyData[6] = (byte)(ProjectInstallationId >> 8);
            abyData[7] = (byte)ProjectInstallationId;
            Array.Copy(SerialNumber, 0, abyData, 8, 6);
            // The multicast address must have exactly 4 bytes to fit at offsets 14 to 17.
            MulticastAddress.GetAddressBytes().CopyTo(abyData, 14);
            Array.Copy(MacAddress.Address, 0, abyData, 18, 6);
            // Encoding.Default depends on the platform, so the same name can give different bytes
            // on different systems. Names longer than 30 encoded bytes are cut off.
            byte[] abyName = Encoding.Default.GetBytes(DeviceFriendlyName);
            Array.Copy(abyName, 0, abyData, 24, Math.Min(abyName.Length, NAME_SIZE));
            return abyData;
        }

        public static CDeviceInformationDib FromProtocolRep(byte[] abyData, int nOffset)
        {
            // Both the length byte and the type byte must match here.
            if (abyData[nOffset] != DIB_SIZE || abyData[nOffset + 1] != DEVICE_INFO)
                throw new CytezaIpException("Invalid device information DIB");
            CDeviceInformationDib dib = new CDeviceInformationDib();
            dib.KnxMedium = abyData[nOffset + 2];
            dib.DeviceStatus = abyData[nOffset + 3];
            dib.IndividualAddress = (ushort)((abyData[nOffset + 4] << 8) | abyData[nOffset + 5]);
            dib.ProjectInstallationId = (ushort)((abyData[nOffset + 6] << 8) | abyData[nOffset + 7]);
            Array.Copy(abyData, nOffset + 8, dib.SerialNumber, 0, 6);
            byte[] abyMc = new byte[4];
            Array.Copy(abyData, nOffset + 14, abyMc, 0, 4);
            dib.MulticastAddress = new IPAddress(abyMc);
            byte[] abyMac = new byte[6];
            Array.Copy(abyData, nOffset + 18, abyMac, 0, 6);
            dib.MacAddress = new CMacAddr(abyMac);
            // The 30 name bytes are decoded with the platform default encoding, and the trailing
            // zero padding is trimmed.
            dib.DeviceFriendlyName = Encoding.Default.GetString(abyData, nOffset + 24, NAME_SIZE).TrimEnd('\0');
            return dib;
        }
    }

    /// <summary>
    /// Supported service families DIB: &lt;length&gt; &lt;02&gt; then pairs &lt;family&gt; &lt;version&gt;.
    /// </summary>
    public class CSuppSvcFamiliesDib
    {
        public const byte SUPP_SVC_FAMILIES = 0x02;

        /// <summary>Pairs of family and version.</summary>
        public byte[] Families = new byte[0];

        public bool IsSvcFamilySupported(SvcFamily Family)
        {
            // Steps over the pairs and checks only the family byte at each even index. Versions
            // are ignored, and a trailing odd byte is never read.
            for (int i = 0; i + 1 < Families.Length; i += 2)
            {
                if (Families[i] == (int)Family)
                    return true;
            }
            return false;
        }

        public byte[] ToProtocolRep()
        {
            byte[] abyData = new byte[2 + Families.Length];
            // The length byte includes the two header bytes, so three family pairs give a length
            // of 8.
            abyData[0] = (byte)abyData.Length;
            abyData[1] = SUPP_SVC_FAMILIES;
            Families.CopyTo(abyData, 2);
            return abyData;
        }

        public static CSuppSvcFamiliesDib FromProtocolRep(byte[] abyData, int nOffset)
        {
            // Only the type byte is checked. The length byte sets how many pair bytes are copied,
            // and a value below 2 makes the array size negative and throws OverflowException.
            if (abyData[nOffset + 1] != SUPP_SVC_FAMILIES)
                throw new CytezaIpException("Invalid supported service families DIB");
            CSuppSvcFamiliesDib dib = new CSuppSvcFamiliesDib();
            dib.Families = new byte[abyData[nOffset] - 2];
            Array.Copy(abyData, nOffset + 2, dib.Families, 0, dib.Families.Length);
            return dib;
        }
    }

    /// <summary>
    /// Body of a routing lost message: &lt;04&gt; &lt;device state&gt; &lt;number of lost messages 2&gt;.
    /// </summary>
    public class CLostMessageInfo
    {
        public byte DeviceState;
        /// <summary>
        /// Held as an int, although the block's field is two bytes wide.
        /// </summary>
        public int LostMessageCount;
    }
}
