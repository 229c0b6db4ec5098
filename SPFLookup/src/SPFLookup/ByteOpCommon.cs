/*
 * Reads values out of a raw DNS message byte array and turns a 16-bit value into network-order
 * bytes. Every reader takes a position by ref and advances it past what it consumed, so
 * consecutive calls walk the message field by field. GetDomain follows name compression pointers.
 * GetRecord looks up the type name in DNSCommon.DNSTypeDef and hands the same array and cursor to
 * a record class for that type, with GenericRecord for any other type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace SPFLookup
{
    class ByteOpCommon
    {
        /// <summary>
        /// HostToNetworkOrder puts the bytes in big-endian order before BitConverter copies them
        /// out, so 0x0102 yields {0x01, 0x02} on any host; the cast to Int16 keeps the bit pattern
        /// of values above 32767.
        /// </summary>
        public static Byte[] GetBytes(UInt16 value)
        {
            return BitConverter.GetBytes((IPAddress.HostToNetworkOrder((Int16)value)));
        }

        public static Byte GetByte(Byte[] bytes, ref UInt32 position)
        {
            Byte value = bytes[position];
            position++;
            return value;
        }
        /// <summary>
        /// Big-endian: bytes 0x01, 0xBB give 0x01BB = 443 and move position forward by two.
        /// </summary>
        public static UInt16 GetUInt16(Byte[] bytes, ref UInt32 position)
        {
            UInt16 value = Convert.ToUInt16(bytes[position] << 8 | bytes[position + 1]);
            position+=2;
            return value;
        }

        /// <summary>
        /// The high half is read first, so 00 01 00 02 yields 0x00010002 = 65538.
        /// </summary>
        public static UInt32 GetUInt32(Byte[] bytes, ref UInt32 position)
        {
            UInt16 a = GetUInt16(bytes, ref position);
            UInt16 b = GetUInt16(bytes, ref position);
            return (((uint)a) << 16 | b );
        }

        /// <summary>
        /// Reads a one-byte length and then that many bytes, widening each byte to a Char; a length
        /// of 0 returns an empty string and advances position by one.
        /// </summary>
        public static String GetString(Byte[] bytes, ref UInt32 position)
        {
            Byte length = bytes[position++];
            String Name = "";
            
            while( length > 0)
            {
                Name += (Char)bytes[position++];
                length--;
            }

            return Name;
        }
        private static readonly object readTypeLock = new object();
        /// <summary>
        /// Searches the shared type table under readTypeLock for the first name whose code equals
        /// recType; when none matches, recTypeString stays null and the switch takes the default
        /// case.
        /// </summary>
        public static Record GetRecord(Byte[] bytes, ref UInt32 position, Int32 recLength, Int32 recType)
        {
            String recTypeString = null;
            lock(readTypeLock)
            {
                foreach (KeyValuePair<String, UInt16> kvp in DNSCommon.DNSTypeDef)
                {
                    if (kvp.Value == recType)
                    {
                        recTypeString = kvp.Key;
                        break;
                    }
                }
            }
            switch (recTypeString)
            {
                case "TXT":
                    {
                        return new TXTRecord(bytes, ref position, recLength, recType);
                    }
                case "A":
                    {
                        return new ARecord(bytes, ref position, recLength, recType);
                    }
                case "MX":
                    {
                        return new MXRecord(bytes, ref position, recLength, recType);
                    }
                default:
                    {
                        return new GenericRecord(bytes, ref position, recLength, recType);
                    }
            }
        }

        /// <summary>
        /// Reads length-prefixed labels up to a zero byte and joins them with dots; count holds how
        /// many characters of the current label remain, and newLabel is true while inside one. The
        /// cursor does the reading, and position is written only at the first pointer or at the
        /// end, so after a compressed name the caller resumes right after the two pointer bytes.
        /// </summary>
        public static String GetDomain(Byte[] bytes, ref UInt32 position)
        {
            Encoding ascii = Encoding.ASCII;
            Boolean newLabel = false;
            UInt32 count = 0;
            Byte[] ba;
            string domain = "";
            UInt32 cursor = position;
            UInt32 segmentStart = position;
            Boolean jumped = false;

           
            // Example: 3 w w w 2 i o 0 appends www, then a dot and io, and stops at the zero byte
            // with position just past it.
            while (0 != (ba = new Byte[] { GetByte(bytes, ref cursor) })[0])
            {
                if (count == 0)
                    newLabel = false;
                if (false == newLabel)
                {

                    count = ba[0];
                    
                    //See if the msb is 1 (pointer) and the 2nd msb is 1 (pointer)
                    // if so then this a pointer
                    // pointer is the next byte 
                    if ((count & 0xC0) == 0xC0)
                    {
                        Byte ptrLower = GetByte(bytes, ref cursor);
                        // The low six bits of the first byte and all of the second byte form a
                        // 14-bit offset, so C0 0C points to offset 12.
                        uint ptr = (((count & 0x3F) << 8) | (ptrLower));
                        // a pointer refers to a prior occurrence of a name,
                        // so each jump goes strictly backwards
                        if (ptr >= segmentStart)
                        {
                            throw new FormatException("Invalid DNS name compression pointer");
                        }
                        if (!jumped)
                        {
                            // Only the first jump sets position; later jumps read from earlier in
                            // the message and must not move it.
                            position = cursor;
                            jumped = true;
                        }
                        cursor = ptr;
                        // The next pointer must lie before this target, so offsets keep shrinking
                        // and the loop cannot cycle; count is reset so the next byte is read as a
                        // length or pointer.
                        segmentStart = ptr;
                        count = 0;

                    }
                    else
                    {
                        if (domain.Length > 0)
                        {
                            domain += ".";
                        }
                        newLabel = true;
                    }

                }
                else
                {
                    domain += ascii.GetString(ba);
                    count--;
                }

            }

            if (!jumped)
            {
                position = cursor;
            }
            
            return domain;
        }

    }
}
