/*
 * Holds a device property value as a raw big-endian byte buffer with typed views over it, and
 * describes a property's object type, id, data type, mandatory device class and access mode. It
 * also supplies a type converter that passes uint values through unchanged. Each typed setter
 * replaces the buffer with a new array of its own length, and each getter returns 0 or null when
 * the buffer is shorter than its type needs.
 */
using System;
using System.Globalization;
using System.ComponentModel;

using Cyteza.EibnetIp.Types;

namespace Cyteza.EibnetIp.DeviceManagementImpl
{
    public class PropertyData
    {
        protected DevicePropertyInfo m_DPI;
        /// <summary>
        /// Null until a setter or Data assigns it; while it is null, the typed getters return 0 or
        /// null.
        /// </summary>
        protected Byte[] m_abyData = null;

        public PropertyData() 
        {
        }

        #region properties

        public DevicePropertyInfo Info
        {
            get { return m_DPI; }
            set { m_DPI = value; }
        }

        public int _PT_UNSIGNED_INT
        {
            get 
            { 
                if ((m_abyData != null) && (m_abyData.Length >= 2))
                {
                    // Big-endian: {0x12, 0x34} reads as 4660, and bytes past the second are
                    // ignored.
                    return m_abyData[0] * 256 + m_abyData[1];
                }
                return (0);
            }
            set
            {
                m_abyData = new byte[2];
                // Only the low 16 bits are kept; e.g. 70000 (0x11170) is stored as {0x11, 0x70}.
                m_abyData[0] = Convert.ToByte((value & 0xFF00) >> 8);
                m_abyData[1] = Convert.ToByte(value & 0x00FF);
            }
        }
        public long _PT_UNSIGNED_LONG
        {
            get
            {
                if ((m_abyData != null) && (m_abyData.Length >= 4))
                {
                    // The long cast on the first term keeps the sum from overflowing int; e.g.
                    // {0xFF, 0, 0, 0} gives 4278190080.
                    return (long)m_abyData[0]*256*256*256 + m_abyData[1]*256*256 +
                        m_abyData[2]*256 + m_abyData[3];
                }
                return (0);
            }
            set
            {
                m_abyData = new byte[4];
                // Keeps the low 32 bits, most significant byte first.
                m_abyData[0] = Convert.ToByte((value & 0xFF000000) >> 24);
                m_abyData[1] = Convert.ToByte((value & 0x00FF0000) >> 16);
                m_abyData[2] = Convert.ToByte((value & 0x0000FF00) >> 8);
                m_abyData[3] = Convert.ToByte(value & 0x000000FF);
            }
        }

        public int _PT_UNSIGNED_CHAR
        {
            get
            {
                if ((m_abyData != null) && (m_abyData.Length >= 1))
                {
                    return m_abyData[0];
                }
                return (0);
            }
            set 
            {
                m_abyData = new byte[1];
                // Masks to 8 bits, e.g. 300 is stored as 44.
                m_abyData[0] = Convert.ToByte(value & 0xFF); 
            }
        }

        public byte[] _PT_GENERIC_06
        {
            get
            {
                if ((m_abyData != null) && (m_abyData.Length >= 6))
                {
                    // Returns the buffer itself, so changes made by the caller alter this
                    // property; buffers longer than 6 bytes are returned whole.
                    return (m_abyData);
                }
                return (null);
            }
            set
            {
                // An exact 6-byte array is stored by reference; any other is copied into a new
                // 6-byte array, zero-padded or cut, e.g. {1,2,3} becomes {1,2,3,0,0,0}.
                if (value.Length == 6)
                {
                    m_abyData = value;
                }
                else
                {
                    m_abyData = new byte[6];
                    int nMaxLength = 6;
                    if (value.Length < 6)
                    {
                        nMaxLength = value.Length;
                    }
                    for (int i = 0; i < nMaxLength; i++)
                    {
                        m_abyData[i] = value[i];
                    }
                }
            }
        }

        public byte[] Data
        {
            get { return m_abyData; }
            // Raw access with no length check, so a typed getter can later find the buffer too
            // short and return 0 or null.
            set { m_abyData = value; }
        }
        #endregion properties
    }


    /// <summary>
    /// Plain record describing one property: its interface object type, property id, data type, the
    /// device class for which it is mandatory, and the allowed access.
    /// </summary>
    public class DevicePropertyInfo
    {
        public CytezaInterfaceObjectType IOT;
        public CytezaPropertyId PID;
        public PropertyDataType PDT;
        public EibnetIpDeviceClass MandatoryForClass;
        public AccessMode Access;

        public DevicePropertyInfo(CytezaInterfaceObjectType Iot, CytezaPropertyId Pid, PropertyDataType Pdt, 
            EibnetIpDeviceClass MandatoryClass, AccessMode AllowedAccess)
        {
            IOT = Iot;
            PID = Pid;
            PDT = Pdt;
            MandatoryForClass = MandatoryClass;
            Access = AllowedAccess;
        }
    }

    #region TypeConverter

	public class PT_Converter : System.ComponentModel.TypeConverter
	{

		// Overrides the CanConvertFrom method of TypeConverter.
		// The ITypeDescriptorContext interface provides the context for the
		// conversion. Typically, this interface is used at design time to 
		// provide information about the design-time container.
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			// uint sources are declared as convertible; ConvertFrom returns them as they are.
			if (sourceType == typeof(uint) )
			{
				return true;
			}
			return base.CanConvertFrom(context, sourceType);
		}

		// Overrides the ConvertFrom method of TypeConverter.
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) 
		{
			if (value is uint)
			{
				return value;
			}
			return base.ConvertFrom(context, culture, value);
		}

		// Overrides the ConvertTo method of TypeConverter.
		public override object ConvertTo(ITypeDescriptorContext context, 
			CultureInfo culture, object value, Type destinationType) 
		{
			// The value is returned as it came in, so the result is a uint only when the input
			// already was one; other target types go to the base converter.
			if (destinationType == typeof(uint))
			{ 
				return value;
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
	#endregion


}
