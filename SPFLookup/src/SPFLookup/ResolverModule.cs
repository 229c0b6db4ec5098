/*
 * Works out the SPF result string for a connecting IP address and a sender domain, such as "pass",
 * "neutral", "none", "temperror" or "permerror". CheckHost first checks a registry-backed IP
 * whitelist that is reloaded at most every 300 seconds. It then zeroes the shared DNSCommon lookup
 * counter and hands off to CheckHostR. CheckHostR fetches the domain's SPF text through Resolve,
 * parses it into directives and modifiers, and walks them in order, recursing for include and
 * redirect. One caller-supplied Stopwatch is passed through every nested call, so the whole
 * evaluation is bounded by SPFMaxTime seconds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using System.Diagnostics;

using Microsoft.Win32;
using RenmeTix;

namespace SPFLookup
{
    class SPFResolver
    {
        /// <summary>
        /// Fallback used when the registry key or value is missing or cannot be read or converted.
        /// </summary>
        public static readonly int SPFMaxTimeDefault = 15;       // 15 Secs
        /// <summary>
        /// Read once by the static field initializer when the type is first used; nothing in this
        /// file reads the registry value again.
        /// </summary>
        public static int SPFMaxTime = GetSPFMaxTimeFromReg();
        public static string AntiSpamRegKey
        {
            get
            {
                return @"Software\Wow6432Node\ZenleRen\MSME\AntiSpam\";
            }
        }

        public static int GetSPFMaxTimeFromReg()
        {
            try
            {           
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Trace, "[ZenleRenTxAgent]: GetSPFMaxTimeFromReg called");
                // ReadSubTree opens the key for reading only; a missing key yields null and the
                // default is returned.
                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(AntiSpamRegKey, RegistryKeyPermissionCheck.ReadSubTree);
                if (rKey == null)
                {
                    return SPFMaxTimeDefault;
                }
                // GetValue supplies the default when the value name is absent. Convert.ToInt32
                // accepts a DWORD or a numeric string such as "20". A non-numeric string throws,
                // and the catch below falls back to 15.
                object rValueObject = rKey.GetValue("SPFMaxTimeSec", SPFMaxTimeDefault);
                rKey.Close();
                int rValue = Convert.ToInt32(rValueObject);
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Trace, "[ZenleRenTxAgent]: GetSPFMaxTimeFromReg done");
                return rValue;
            }
            catch (Exception e)
            {
                ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] GetSPFMaxTimeFromReg Exception (Using default values instead) : + " + e.ToString());
            }
            return SPFMaxTimeDefault;
        }

        // API entry point
        public static string CheckHost(Stopwatch SW, IPAddress lastExternalIP, string domain, string sender = "")
        { 
            try
            {
                // A null lastExternalIP throws here, and the catch turns that into "temperror".
                if (IsWhiteListed(lastExternalIP.ToString()))
                {
                    ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] Bypassed due to IP Whitelist!");
                    return "neutral";
                }
                // Zeroed only at this top-level entry and never inside the recursive CheckHostR
                // calls, so it spans the whole check including includes and redirects.
                DNSCommon.ExternalLookupCount = 0;
                return CheckHostR(SW, lastExternalIP, domain, sender);
            }
            catch (Exception e)
            {
                ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] Top level Exception! : + " + e.ToString());
            }
            // Any exception from the whitelist check or the evaluation is reported as "temperror".
            return "temperror";
        }

        /// <summary>
        /// Stops the watch to read it and restarts it on both paths, so checking costs no measured
        /// time. The comparison is strict: 15200 ms gives 15.2 &gt; 15 and times out, while 15000
        /// ms gives 15.0 and does not.
        /// </summary>
        static private bool TimeOut(Stopwatch SW)
        {
            SW.Stop();
            if (((double)(SW.ElapsedMilliseconds) / 1000) > SPFMaxTime)
            {                
                SW.Start();
                ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] Time Limit, "+ SPFMaxTime + " sec Exceeded!"); 
                return true;
            }
            SW.Start();
            return false;
        }
        public static void UpdateWhiteListWithStr(string whiteListStr)
        {
            var ipAddrList = whiteListStr.Split(';');
            // Reset before rebuilding, so the minimum only reflects the current entries; it starts
            // at 15 and can only go down.
            minLengthInWhiteList = 15;
            // A new dictionary replaces the old one, so entries removed from the registry do not
            // carry over.
            whiteList = new Dictionary<string, bool>();
            foreach (var item in ipAddrList)
            {
                if (item.Length > 0)
                {
                    var splitAt = item.Split('*')[0];
                    // The value tells whether the entry is a prefix (ends in *) or a whole address.
                    whiteList[splitAt] = item.Contains("*") || whiteList.ContainsKey(splitAt) && whiteList[splitAt];

                    if (splitAt.Length < minLengthInWhiteList)
                        minLengthInWhiteList = splitAt.Length;
                }
            }
        }
        /// <summary>
        /// Shortest key length in the whitelist. IsWhiteListed stops trimming below this length.
        /// </summary>
        static int minLengthInWhiteList = 15;
        static Dictionary<string, bool> whiteList = new Dictionary<string, bool>();
        static object whiteListLock = new object();
        /// <summary>
        /// Ticks of the last load attempt; -1 means no load has happened yet.
        /// </summary>
        static long whiteListTime = -1;
        /// <summary>
        /// Reload interval in seconds, compared against the age of whiteListTime.
        /// </summary>
        static long whiteListTimeOut = 300;    // 300 Secs
        public static void UpdateWhiteList()
        {
            try
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Trace, "[ZenleRenTxAgent]: SPF GetWhiteList");
                // Reloads when nothing has been loaded yet or the last attempt is older than
                // whiteListTimeOut.
                if (whiteListTime == -1 || TimeSpan.FromTicks(DateTime.Now.Ticks - whiteListTime).TotalSeconds > whiteListTimeOut)
                {
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.Trace, "[ZenleRenTxAgent]: [SPF] TimeOut! Fetch White list from Registry");
                    lock (whiteListLock)
                    {
                        // The timestamp is set before the registry read. A missing key or an
                        // exception still holds off the next attempt for a full interval.
                        whiteListTime = DateTime.Now.Ticks;
                        RegistryKey rKey = Registry.LocalMachine.OpenSubKey(McConstClass.SYSTEMSTATE_REG_KEY_FULL);
                        // On a missing key the previously loaded whitelist stays in effect.
                        if (rKey == null)
                            return;
                        // A missing value reads as "", which clears the whitelist and resets the
                        // minimum length to 15.
                        string rValue = rKey.GetValue("IPWhiteList", "").ToString();
                        ZenleRenDebugClass.LogMessage(ZenleRenLogType.Trace, "[ZenleRenTxAgent]: [SPF] White list: " + rValue);
                        rKey.Close();
                        UpdateWhiteListWithStr(rValue);
                    }
                }
            }
            catch(Exception e)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Trace, "[ZenleRenTxAgent]: [SPF] White list registry read failure! " + e.ToString());
            }
        }
        static bool IsWhiteListed(string originatingIPAddr)
        {
            ZenleRenDebugClass.LogMessage(ZenleRenLogType.Trace, "Checking if the IP " + originatingIPAddr + " is whitelisted");
            try
            {
                UpdateWhiteList();   //This function will update the whitelist only when the timeout has happened
                string wholeIPAddr = originatingIPAddr;
                // The lock covers the whole loop, so the dictionary and the minimum length are
                // read from the same load.
                lock (whiteListLock)
                while (originatingIPAddr.Length >= minLengthInWhiteList)
                {
                    bool val;
                    if (whiteList.TryGetValue(originatingIPAddr, out val) && (val || originatingIPAddr == wholeIPAddr))
                    {
                        return true;
                    }                    
                    originatingIPAddr = originatingIPAddr.Remove(originatingIPAddr.Length - 1);
                }
            }
            catch (Exception e)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "Exception in IsWhiteListed() : " + e.ToString());
                return false;
            }
            return false;
        }
        /// <summary>
        /// Recursive evaluator shared by CheckHost, include and redirect. The first directive that
        /// matches decides the result. Modifiers are only consulted when no directive matched, and
        /// "neutral" is the final fallback.
        /// </summary>
        private static string CheckHostR(Stopwatch SW, IPAddress lastExternalIP, string domain, string sender = "")
        {            
            SPFRecord rec = Resolve(domain);
            ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] SPF Record for " + domain + " = " + rec.GetSPFString);
            // Resolve sets ReturnValue for failed lookups, empty answers and multiple SPF records,
            // and that value ends evaluation for this domain.
            if (rec.ReturnValue != null)
            {
                return rec.ReturnValue;
            }

            SPFTerms terms = rec.ParseSPFString();            
            // A record that has the version tag but no terms evaluates to "none".
            if ((terms.Directives.Count == 0) && (terms.Modifiers.Count == 0))
            {
                return "none";
            }

            foreach (SPFDirective directive in terms.Directives)
            {
                string mechanism = directive.GetMechanism;
                // The time budget is checked before each directive, including inside nested
                // includes, because the same Stopwatch is passed down.
                if (TimeOut(SW))
                    return "temperror";
                switch (mechanism)
                {
                    case "include":
                    {
                        // A nested "pass" makes this include match with its own return value.
                        // "fail", "softfail" and "neutral" move on to the next directive,
                        // "temperror" propagates, and "permerror" or "none" become "permerror".
                        // Any other string also moves on.
                        string res = CheckHostR(SW, lastExternalIP, directive.GetDomain, sender);
                        if (res == null) continue;
                        switch (res)
                        {
                            case "pass":
                                return directive.GetReturnValue;
                            case "fail":
                                break;
                            case "softfail":
                                break;
                            case "neutral":
                                break;
                            case "temperror":
                                return "temperror";
                            case "permerror":
                            case "none":
                                return "permerror";
                        }
                        continue;
                    }
                    case "a":
                    {
                        // With no domain on the directive, the domain currently being evaluated is
                        // used.
                        string domainName = directive.GetDomain;
                        if ((domainName == "") || (domainName == null))
                            domainName = domain;
                        List<Record> recordsList = DNSCache.Resolve(domainName, "A");
                        int prefixLength = directive.GetPrefixLength;
                        // Without a CIDR length the whole address must match, since 32 covers
                        // every IPv4 bit.
                        if (prefixLength == -1) prefixLength = 32;
                        if (recordsList == null) continue;
                        foreach (Record r in recordsList)
                        {
                            // The cast assumes the A lookup only returns ARecord entries.
                            ARecord aRec = (ARecord)r;
                            if (DNSCommon.CheckRange(lastExternalIP, aRec.Address, prefixLength))
                            {
                                return directive.GetReturnValue;
                            }
                        }
                        continue;
                    }
                    case "mx":
                    {
                        string domainName = directive.GetDomain;
                        if ((domainName == "") || (domainName == null))
                            domainName = domain;
                        List<Record> recordsList = DNSCache.Resolve(domainName, "MX");
                        int prefixLength = directive.GetPrefixLength;
                        if (prefixLength == -1) prefixLength = 32;
                        // A null result from the lookup is treated as no match rather than an
                        // error.
                        if (recordsList == null) continue;
                        foreach (Record rec1 in recordsList)
                        {
                            MXRecord mxRec = (MXRecord)rec1;
                            // Each MX host is resolved to A records, and the directive's prefix
                            // length, defaulting to 32, applies to every address found.
                            List<Record> mxRecs = DNSCache.Resolve(mxRec.MXDomain, "A");
                            if (mxRecs != null)
                            {
                                foreach (Record r in mxRecs)
                                {
                                    ARecord aRec = (ARecord)r;
                                    if (DNSCommon.CheckRange(lastExternalIP, aRec.Address, prefixLength))
                                    {
                                        return directive.GetReturnValue;
                                    }
                                }
                            }
                        }
                        continue;
                    }
                    // Any ptr directive reached ends the whole evaluation, including the including
                    // parent, as "permerror".
                    case "ptr":
                    {
                        // SPF classification: permerror, not implemented.
                        return "permerror";
                    }
                    case "ip4":
                    {
                        IPAddress ip;
                        // An IP string that does not parse is skipped instead of raising an error.
                        if (!IPAddress.TryParse(directive.GetIPString, out ip)) continue;
                        int prefixLength = directive.GetPrefixLength;
                        if (prefixLength == -1) prefixLength = 32;
                        if (DNSCommon.CheckRange(lastExternalIP, ip, prefixLength))
                        {
                            return directive.GetReturnValue;
                        }
                        continue;
                    }
                    case "ip6":
                    {
                        IPAddress ip;
                        if (IPAddress.TryParse(directive.GetIPString, out ip))
                        {
                            int prefixLength = directive.GetPrefixLength;
                            // IPv6 defaults to 128, a full-address match.
                            if (prefixLength == -1) prefixLength = 128;
                            if (DNSCommon.CheckRange(lastExternalIP, ip, prefixLength))
                            {
                                return directive.GetReturnValue;
                            }
                        }
                        continue;
                    }
                    case "exists":
                    {
                        string ipName = directive.GetDomain;
                        if ((ipName == "") || (ipName == null))
                            continue;

                        // Matches when the A lookup returns at least one record; a null or empty
                        // result continues to the next directive.
                        List<Record> recordsList = DNSCache.Resolve(ipName, "A");
                        if ((recordsList != null) && (recordsList.Count > 0))
                        {
                            return directive.GetReturnValue;
                        }
                        continue;
                    }
                    case "all":
                    {
                        // "all" always ends evaluation with its return value, so later directives
                        // and modifiers are never consulted.
                        return directive.GetReturnValue;
                    }
                    default:
                    {
                        // Unrecognised mechanisms are ignored.
                        continue;
                    }
                }
            }
            
            foreach (SPFModifier modifier in terms.Modifiers)
            {
                if (TimeOut(SW))
                    return "temperror";
                string name = modifier.GetName;
                string value = modifier.GetValue;
                switch (name)
                {
                    case "exp":
                    {
                        // "exp" does not affect the result and is skipped.
                        break;
                    }
                    case "redirect":
                    {
                        // The redirect target's result is returned as is, except "none", which
                        // becomes "permerror". The same Stopwatch keeps the time budget shared.
                        string res = CheckHostR(SW, lastExternalIP, value, sender);
                        return (res == "none") ? "permerror" : res;
                    }
                    default:
                    {
                        break;
                    }
                }
            }
            return "neutral";
        }


        /// <summary>
        /// Returns a record whose ReturnValue is "temperror" when the TXT lookup yields null and
        /// "none" when it yields an empty list. Otherwise it keeps only TXT strings that start with
        /// "v=spf1". Identical strings collapse in the HashSet, so only more than one distinct SPF
        /// string gives "permerror". When no TXT string starts with the tag, neither Success nor
        /// ReturnValue is set here.
        /// </summary>
        private static SPFRecord Resolve(string domain)
        {
            SPFRecord spf = new SPFRecord(domain);
            List<Record> txt = DNSCache.Resolve(domain, "TXT");
            if (txt == null)
            {
                spf.Success = false;
                spf.ReturnValue = "temperror";
                return spf;
            }
            if (txt.Count == 0)
            {
                spf.Success = false;
                spf.ReturnValue = "none";
                return spf;
            }

            HashSet<string> txtAnswers = new HashSet<string>();
            foreach (Record r in txt)
            {
                TXTRecord rec = (TXTRecord)r;
                string recTXT = rec.GetRecTXT;
                ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] TXT Record : " + recTXT);
                if (recTXT.StartsWith("v=spf1"))
                {
                    spf.Success = true;
                    txtAnswers.Add(recTXT);
                }
            }

            if (spf.Success)
            {
                if (txtAnswers.Count > 1)
                {
                    spf.ReturnValue = "permerror";
                    spf.Success = false;
                }
                else
                {
                    spf.SetSPFString = txtAnswers.First();
                }
                return spf;
            }
            return spf;
        }
    }
    /// <summary>
    /// Pairs a modifier name with its value text. ExpandMacro returns its input unchanged, so
    /// GetValue yields exactly the text passed to the constructor.
    /// </summary>
    class SPFModifier
    {
        string Name
        {
            get;
            set;
        }
        string Macro
        {
            get;
            set;
        }
        string ExpandMacro(string macro)
        {
            return macro;
        }
        public string GetValue
        {
            get
            {
                return ExpandMacro(Macro);
            }
        }
        public string GetName
        {
            get
            {
                return Name;
            }
        }
        public SPFModifier(string name,
                          string macro)
        {
            Name = name;
            Macro = macro;
        }
    }
    /// <summary>
    /// Holds a Start and End pair of ushort values with no check on their order or range.
    /// </summary>
    public class BitField
    {
        public BitField(ushort start,
            ushort end)
        {
            Start = start;
            End = end;
        }
        public ushort Start { get; set; }
        public ushort End { get; set; }
    }   
}
