/*
 * Represents the fixed header of a DNS message and its 16-bit flags word. One constructor reads
 * the six header fields from a response buffer in wire order (ID, flags, then the question,
 * answer, authority and additional counts) and advances the caller's position. The other builds a
 * request header with a fresh ID from DNSCommon.GetNextTxId, zero counts and default flags.
 * GetBytes writes the same six fields back in the same order. DNSMessageHeaderFlags stores the
 * flags word and reads or writes named bit ranges of it through a table of bit positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.AccessControl;
using System.Security;
using Microsoft.Win32;

namespace SPFLookup
{
    public class DNSMessageHeader
    {
        private UInt16	TxId;
        public DNSMessageHeaderFlags Flags;
        private UInt16	questionCount;
        private UInt16	answerCount;
        /// <summary>
        /// The authority and additional counts have no accessors, so a built header always sends 0
        /// for them, and parsed values stay inside this object.
        /// </summary>
        private UInt16	AuthorityCount;
        private UInt16 AdditionalCount;

        /// <summary>
        /// Replaces only the ID with the next shared value; the flags and counts are kept.
        /// </summary>
        public void UpdateTxID()
        {
            TxId = DNSCommon.GetNextTxId;
        }

        public UInt16 QuestionCount
        {
            get
            {
                return this.questionCount;
            }
            set
            {
                this.questionCount = value;
            }
        }

        public UInt16 AnswerCount
        {
            get
            {
                return this.answerCount;
            }
            set
            {
                this.answerCount = value;
            }
        }

        /// <summary>
        /// Position is passed by ref, so after the call the caller's position points past the
        /// header, ready for the next section.
        /// </summary>
        public DNSMessageHeader(byte[] responseBytes, ref UInt32 position)
        {
            TxId = ByteOpCommon.GetUInt16(responseBytes, ref position);    
            Flags = new DNSMessageHeaderFlags(ByteOpCommon.GetUInt16(responseBytes, ref position));
            QuestionCount = ByteOpCommon.GetUInt16(responseBytes, ref position);
            AnswerCount = ByteOpCommon.GetUInt16(responseBytes, ref position);
            AuthorityCount = ByteOpCommon.GetUInt16(responseBytes, ref position);
            AdditionalCount = ByteOpCommon.GetUInt16(responseBytes, ref position);
        }

        /// <summary>
        /// The counts start at 0 and are not derived from any content, so a caller that adds
        /// questions must set QuestionCount before calling GetBytes.
        /// </summary>
        public DNSMessageHeader(bool request = true, byte OpCode = 0)
        {
            TxId = DNSCommon.GetNextTxId;
            Flags = new DNSMessageHeaderFlags(request, OpCode);
            QuestionCount = 0;
            AnswerCount = 0;
            AuthorityCount = 0;
            AdditionalCount = 0;
        }

        /// <summary>
        /// Builds a new array on each read, in the same field order the parsing constructor reads.
        /// </summary>
        public byte[] GetBytes
        {
            get
            {
                List<byte> headerBytes = new List<byte>();
                headerBytes.AddRange(ByteOpCommon.GetBytes(TxId));
                headerBytes.AddRange(ByteOpCommon.GetBytes(Flags.GetData));
                headerBytes.AddRange(ByteOpCommon.GetBytes(QuestionCount));
                headerBytes.AddRange(ByteOpCommon.GetBytes(AnswerCount));
                headerBytes.AddRange(ByteOpCommon.GetBytes(AuthorityCount));
                headerBytes.AddRange(ByteOpCommon.GetBytes(AdditionalCount));
                return headerBytes.ToArray();
            }
        }

    }

    public class DNSMessageHeaderFlags
    {
        private UInt16 _data;

        // MSB  [qr(15)|opcode(11-14)|AA(10)|TC(9)|RD(8)|RA(7)|Z(4-6)|RCODE(0-3)]  LSB
        private Dictionary<string, BitField> FlagFields = new Dictionary<string, BitField>
        {
            { "ReqRes", new BitField(15, 15) },
            { "OpCode", new BitField(11, 14) },
            { "AA", new BitField(10, 10) },
            { "Trunc", new BitField(9, 9) },
            { "Recursion", new BitField(8, 8) },
            { "RecursionA", new BitField(7, 7) },
            { "Reserved", new BitField(4, 6) },
            { "ReturnCode", new BitField(0, 3) },
        };

        public DNSMessageHeaderFlags(UInt16 data)
        {
            _data = data;
        }

        /// <summary>
        /// Starts from an all-zero word and sets each field: a request clears the query/response
        /// bit (0 means query), the recursion bits are set to 1 and every other field is 0. Only
        /// the low 4 bits of OpCode are kept.
        /// </summary>
        public DNSMessageHeaderFlags(bool request = true, byte OpCode = 0)
        {
            SetFlag("ReqRes", request?(UInt16)0:(UInt16)1);
            SetFlag("OpCode", OpCode);
            SetFlag("AA", 0);
            SetFlag("Trunc", 0);
            SetFlag("Recursion", 1);
            SetFlag("RecursionA", 1);
            SetFlag("Reserved", 0);
            SetFlag("ReturnCode", 0);
        }

        /// <summary>
        /// Returns false and leaves _data unchanged when the name is not in the table or its bit
        /// range is invalid.
        /// </summary>
        private bool SetFlag(string flagName, UInt16 value)
        {
            UInt16 oldData = _data;
            BitField flagField;

            if (FlagFields.TryGetValue(flagName, out flagField))
            {
                UInt16 start = flagField.Start;  //Least significant
                UInt16 end = flagField.End;   //Most significant

                if (start > end)
                {
                    return false;
                }

                if (start < 0 || start > 15 || end < 0 || end > 15)
                {
                    return false;
                }

                UInt16 len = (UInt16)(end - start + 1);   //Number of bits in the field.
                // For len 4 the mask is (2 << 3) - 1 = 15; for len 1 it is (2 << 0) - 1 = 1.
                UInt16 mask = (UInt16)((2 << ((int)len - 1)) - 1); // 2 << (len - 1) gives 2 raised to len

                //Clear all the relevant bits
                oldData = (UInt16)(oldData & ~(mask << start));
                //trim the value to len.
                value = (UInt16)(value & mask);
                // Set the bits to the corresponding values in value
                oldData = (UInt16)(oldData | (value << start));
                // For example, OpCode 2 in bits 11 to 14 clears those bits with ~(15 << 11) and
                // then ORs in 2 << 11, which is 0x1000.
                _data = oldData;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns 0 both for an unknown name and for a field whose value is 0, so the result
        /// cannot tell these cases apart.
        /// </summary>
        public UInt16 GetFlag(string flagName)
        {
            UInt16 data = _data;
            BitField flagField;

            if (FlagFields.TryGetValue(flagName, out flagField))
            {
                UInt16 start = flagField.Start;  //Least significant
                UInt16 end = flagField.End;   //Most significant

                if (start > end)
                {
                    return 0;
                }

                if (start < 0 || start > 15 || end < 0 || end > 15)
                {
                    return 0;
                }

                UInt16 len = (UInt16)(end - start + 1);   //Number of bits in the field.
                UInt16 mask = (UInt16)((2 << ((int)len - 1)) - 1); // 2 << (len - 1) gives 2 raised to len

                //Starting bit position to the least significant position
                data >>= start;

                //Mask out the higher bits
                return (UInt16)(data & mask);
            }
            return 0;
        }
        public UInt16 GetData
        {
            get
            {
                return this._data;
            }
        }
    }
}
