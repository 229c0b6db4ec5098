/*
 * Holds the SPF text found for a domain along with fields for the lookup outcome, and breaks that
 * text into terms. ParseSPFString splits on whitespace and requires the first term to be exactly
 * v=spf1. It sorts each later term as a modifier when it has the form name=value, and as a
 * directive otherwise. Null text or a missing version tag gives empty lists, not null ones.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace SPFLookup
{
    class SPFRecord
    {
        public String Domain { get; set; }
        public Boolean Success { get; set; }
        private String SPFString;
        public String ReturnValue { get; set; }
        public String SetSPFString 
        {

            set 
            {
                SPFString = value;
            }
        }

        public String GetSPFString { get { return SPFString; } }

        public SPFTerms ParseSPFString()
        {
            SPFTerms SPF = new SPFTerms();
            SPF.Directives = new List<SPFDirective>();
            SPF.Modifiers = new List<SPFModifier>();

            if (SPFString == null)
            {
                return SPF;
            }
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the
            // gaps left by runs of spaces.
            String[] split = SPFString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Int32 splitLength = split.Length;
            if(splitLength == 0 || split[0] != "v=spf1")
            {
                return SPF;
            }

            for (Int32 i = 1; i < splitLength; i++)
            {
                String term = split[i];
                
                Match SPFModifierMatch = Regex.Match(term, @"^([a-zA-Z][a-zA-Z0-9_\.\-]*)=(.*)$");

                if (SPFModifierMatch.Success)
                {
                    String SPFModifierName = SPFModifierMatch.Groups[1].Value;
                    String SPFModifierValue = SPFModifierMatch.Groups[2].Value;
                    SPF.Modifiers.Add(new SPFModifier(SPFModifierName, SPFModifierValue));
                }
                else
                {
                    SPF.Directives.Add(new SPFDirective(term));
                }
            }

            return SPF;
        }

        public SPFRecord(String domain = null)
        {
            Domain = domain;
            Success = false;
            SPFString = null;
            ReturnValue = null;
        }
    }

    class SPFTerms
    {
        public List<SPFDirective> Directives {get; set;}

        public List<SPFModifier> Modifiers {get; set;}
    }


}
