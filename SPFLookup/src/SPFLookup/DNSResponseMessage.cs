/*
 * Parses a DNS reply in wire order: the header first, then as many questions and answers as the
 * header counts. All three are read through one cursor, so each part starts where the previous one
 * ended. The Trunc flag from the header is kept for callers, and reading stops after the last
 * answer.
 */
using System;
using System.Collections.Generic;

namespace SPFLookup
{
    class DNSResponseMessage
    {
        DNSMessageHeader Header;
        List<DNSQuestion> Questions;
        List<DNSAnswer> Answers;
        Boolean Truncated;
        public Boolean IsTruncated { get { return Truncated; } }
        public List<DNSAnswer> GetAnswers { get { return Answers; } }
        public DNSMessageHeader GetHeader { get { return Header; } }

        public DNSResponseMessage(Byte[] responseBytes)
        {
            Truncated = false;
            uint position = 0;
            Header = new DNSMessageHeader(responseBytes, ref position);

            Int32 TruncInt = Header.Flags.GetFlag("Trunc");
            
            if(TruncInt == 1)
            {
                Truncated = true;
            }
           
            UInt16 numQuestions = Header.QuestionCount;
            Questions = new List<DNSQuestion>();
            // Questions must be consumed before answers, because the answer section begins only
            // where the cursor leaves the questions.
            while (numQuestions > 0)
            {
                Questions.Add(new DNSQuestion(responseBytes, ref position));
                numQuestions--;
            }

            UInt16 numAnswers = Header.AnswerCount;
            Answers = new List<DNSAnswer>();

            while (numAnswers > 0)
            {
                Answers.Add(new DNSAnswer(responseBytes, ref position));
                numAnswers--;
            }


        }


    }
}
