/*
 * Builds DNS query packets and parses answer records out of response bytes. A request holds one
 * header and a list of questions, and its GetBytes joins the header bytes with each question's
 * encoded name, type and class. Parsing runs the other way: DNSAnswer and the record constructors
 * take the whole response array plus a position passed by ref, and read fields in wire order so
 * each record starts where the previous one stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SPFLookup
{
    public class DNSRequestMessage
    {
        private DNSMessageHeader Header;
        private List<DNSQuestion> Questions;

        /// <summary>
        /// The resolver calls this before every UDP send of the same request.
        /// </summary>
        public void UpdateTxID()
        {
                Header.UpdateTxID();
        }

        public DNSRequestMessage()
        {
            Header = new DNSMessageHeader(request: true, OpCode: 0);
            Questions = new List<DNSQuestion>();
        }

        /// <summary>
        /// The type and class mnemonics become numeric codes through DNSCommon's tables inside
        /// DNSQuestion. The header count is rewritten after each add, so it always equals the list
        /// length.
        /// </summary>
        public void AddQuestion(string QName, string QType = "TXT", string QClass = "IN")
        {
            DNSQuestion question = new DNSQuestion(QName, QType, QClass);
            Questions.Add(question);
            Header.QuestionCount = (UInt16)Questions.Count;
        }

        /// <summary>
        /// Rebuilt on every read: the header comes first, then the questions in the order they were
        /// added.
        /// </summary>
        public byte[] GetBytes
        {
            get
            {
                List<byte> queryBytes = new List<byte>();
                queryBytes.AddRange(Header.GetBytes);
                foreach (DNSQuestion dq in Questions)
                {
                    queryBytes.AddRange(dq.GetBytes);
                }
                return queryBytes.ToArray();
            }
        }
    }

    class DNSAnswer
    {
        private string AnsDomainName;
        private UInt16 AnsType;
        private UInt16 AnsClass;
        private UInt32 TTL;
        private UInt16 RecLength;
        private Record Rec;

        public UInt16 GetAnsType
        {
            get { return this.AnsType; }
        }

        public Record GetRecord
        {
            get { return this.Rec; }
        }

        /// <summary>
        /// The data length and type are read before the data and handed on, so the record reader
        /// knows how many bytes belong to it and which layout to parse.
        /// </summary>
        public DNSAnswer(byte[] bytes, ref UInt32 position)
        {
            AnsDomainName = ByteOpCommon.GetDomain(bytes, ref position);                
            AnsType = ByteOpCommon.GetUInt16(bytes, ref position);
            AnsClass = ByteOpCommon.GetUInt16(bytes, ref position);
            TTL = ByteOpCommon.GetUInt32(bytes, ref position);
            RecLength = ByteOpCommon.GetUInt16(bytes, ref position);
            this.Rec = ByteOpCommon.GetRecord(bytes, ref position, RecLength, AnsType);
        }
    }

    public abstract class Record
    {
        private int recType;
        private int recLength;
        byte[] recData;

        public int GetRecType
        {
            get
            {
                return this.recType;
            }
        }

        public Record(int recType, int recLength)
        {
            this.recType = recType;
            this.recLength = recLength;
        }

        public Record(byte[] bytes, ref UInt32 position, int recLength, int recType)
            : this(recType, recLength)
        {
            // Position must lie inside the array and recLength bytes must fit after it. With a
            // 100-byte array at position 90, a recLength of 10 passes and 11 throws.
            if (recLength < 0 || position > bytes.Length || recLength > bytes.Length - position)
            {
                throw new ArgumentOutOfRangeException("recLength");
            }

            //Save raw data anyway !
            recData = new byte[recLength];
            Array.Copy(bytes, (int)position, recData, 0, recLength);
            // Stepping past the data lets the caller go on to the next answer even though these
            // bytes were not interpreted.
            position += (UInt32)recLength;
        }
    }

    public class GenericRecord : Record
    {
        public GenericRecord(byte[] bytes, ref UInt32 position, int recLength, int recType)
            : base(bytes, ref position, recLength, recType)
        {
        }
    }

    public class ARecord : Record
    {
        public System.Net.IPAddress Address;

        public ARecord(byte[] bytes, ref UInt32 position, int recLength, int recType)
            : base(recType, recLength)
        {
            if (recLength < 0 || position > bytes.Length || recLength > bytes.Length - position)
            {
                throw new ArgumentOutOfRangeException("recLength");
            }

            List<byte> bData = new List<byte>();
            for (int i = 0; i < recLength; i++)
            {
                bData.Add(ByteOpCommon.GetByte(bytes, ref position));
            }
            // A data length other than four leaves Address null, but the bytes are still consumed,
            // so position stays in step.
            if (bData.Count != 4)
                return;

            Address = new System.Net.IPAddress(bData.ToArray());

        }
    }

    public class MXRecord : Record
    {
        public UInt16 preference;
        public string MXDomain;

        public MXRecord(byte[] bytes, ref UInt32 position, int recLength, int recType)
            : base(recType, recLength)
        {
            // The preference is two bytes and the exchange name follows. Position moves by what
            // these two reads consume, not by recLength.
            preference = ByteOpCommon.GetUInt16(bytes, ref position);
            MXDomain = ByteOpCommon.GetDomain(bytes, ref position);
        }
    }

    public class TXTRecord : Record
    {
        private string recTXT;
        public string GetRecTXT
        {
            get { return this.recTXT; }
        }

        public TXTRecord(byte[] bytes, ref UInt32 position, int recLength, int recType)
            : base(recType, recLength)
        {
            if (recLength < 0 || position > bytes.Length || recLength > bytes.Length - position)
            {
                throw new ArgumentOutOfRangeException("recLength");
            }

            uint start = position;

            List<string> strings = new List<string>();
            
            // TXT data can hold several character-strings, so GetString is called until the bytes
            // consumed since start reach recLength. The pieces are then joined with no separator.
            while (position - start < recLength)
            {
                strings.Add(ByteOpCommon.GetString(bytes, ref position));
            }

            recTXT = string.Join("", strings.ToArray());
        }
    }

    public class DNSQuestion
    {
        private string QName;
        private UInt16 QType;
        private UInt16 QClass;

        public DNSQuestion(byte[] bytes, ref UInt32 position)
        {
            QName = ByteOpCommon.GetDomain(bytes, ref position);                
            QType = ByteOpCommon.GetUInt16(bytes, ref position);
            QClass = ByteOpCommon.GetUInt16(bytes, ref position);
        }

        public DNSQuestion(string QName, string QType="TXT", string QClass="IN")
        {
            this.SetQName = QName;
            this.SetQType = QType;
            this.SetQClass = QClass;
        }

        public string SetQName
        {
            set { this.QName = value; }
        }

        public string SetQClass
        {
            set { this.QClass = DNSCommon.DNSClassDef[value]; }
        }

        public string SetQType
        {
            set { this.QType = DNSCommon.DNSTypeDef[value]; }
        }

        /// <summary>
        /// The stored name is first changed in place to start and end with a dot. Each dot then
        /// serves as a slot that is overwritten with the length of the label after it. For example,
        /// "example.com" becomes ".example.com.", index 0 gets 7, index 8 gets 3, and the last dot
        /// becomes the 0 terminator. A null or empty name encodes as the single byte 0.
        /// </summary>
        private byte[] GetQnameBytes
        {
            get
            {
                //Length octets;
                //replace '.' with length octets for each dot  and add a 0.
                if (QName == null || QName.Length == 0)
                {
                    QName = ".";
                }
                if (QName[0] != '.')
                {
                    QName = '.' + QName;
                }
                if (!QName.EndsWith("."))
                {
                    QName = QName + '.';
                }

                byte[] q = Encoding.ASCII.GetBytes(QName);
                byte sep = Encoding.ASCII.GetBytes(".")[0];
                byte seplen = 0;
                UInt32 seppos = 0;
                for (UInt32 i = 1; i < q.Length; i++)
                {
                    if (q[i] == sep)
                    {
                        q[seppos] = seplen;
                        seppos = i;
                        seplen = 0;
                    }
                    else
                    {
                        seplen++;
                    }
                }
                q[seppos] = 0;

                return q;
            }
        }

        public byte[] GetBytes
        {
            get
            {
                List<byte> queryBytes = new List<byte>();
                queryBytes.AddRange(GetQnameBytes);
                queryBytes.AddRange(ByteOpCommon.GetBytes(QType));
                queryBytes.AddRange(ByteOpCommon.GetBytes(QClass));
                return queryBytes.ToArray();
            }
        }
    }
}
