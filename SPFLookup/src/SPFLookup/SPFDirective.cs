/*
 * Splits one SPF term into a qualifier, a mechanism name and its domain, IP text or prefix length.
 * Callers read these parts through the getters. The constructor strips an optional leading
 * qualifier, using '+' when none is given. It then tests the rest against each mechanism pattern
 * in turn and stops at the first match, and anything no pattern matches becomes "unknown".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SPFLookup
{
    class SPFDirective
    {
        private static readonly char[] qualifiers = new char[] { '+', '-', '~', '?' };

        /// <summary>
        /// The keys are exactly the four qualifier characters, so GetReturnValue has an entry only
        /// for those.
        /// </summary>
        private static readonly Dictionary<char, string> rValue = new Dictionary<char, string>
        {
            { '+', "pass" },
            { '-', "fail" },
            { '~', "softfail" },
            { '?', "neutral" },
        };

        private char qualifier;
        private string mechanism;
        private string domain;
        private int prefixLength;
        private string IPString;

        public string GetReturnValue
        {
            get { return rValue[this.qualifier]; }
        }

        public string GetMechanism
        {
            get { return this.mechanism; }
        }

        public string GetDomain
        {
            get { return this.domain; }
        }

        public int GetPrefixLength
        {
            get { return this.prefixLength; }
        }

        public string GetIPString
        {
            get { return this.IPString; }
        }

        /// <summary>
        /// The spec is returned unchanged, so any macro text stays literal in domain.
        /// </summary>
        private string expandMacro(string domainSpec)
        {
            return domainSpec;
        }

        public SPFDirective(string term)
        {
            domain = null;
            prefixLength = -1;
            IPString = null;

            // A null or empty term leaves mechanism null and qualifier at '\0', which is not a key
            // of rValue.
            if (term == null || term.Length == 0)
            {
                return;
            }

            if (qualifiers.Contains(term[0]))
            {
                qualifier = term[0];
                mechanism = term.Substring(1);
            }
            else
            {
                qualifier = '+';
                mechanism = term;
            }

            // Only an exact "all" matches here, so "all:x" falls through to "unknown".
            if (mechanism == "all")
            {
                return;
            }

            Match match = Regex.Match(mechanism, "^include:(.*)$");
            if (match.Success)
            {
                mechanism = "include";
                string includeDomain = match.Groups[1].Value;
                domain = expandMacro(includeDomain);
                return;
            }

            // For example, "a:mail.example.com/24" gives that domain and prefix 24. A bare "a"
            // gives an empty domain, because an unmatched group's Value is "", and prefixLength
            // stays -1. "a/24//64" matches no pattern and ends as "unknown".
            match = Regex.Match(mechanism, "^a(:([^\\/]*)){0,1}(\\/(\\d+)){0,1}$");
            if (match.Success)
            {
                mechanism = "a";
                string aDomain = match.Groups[2].Value;
                domain = expandMacro(aDomain);
                int aPrefix;
                if (int.TryParse(match.Groups[4].Value, out aPrefix))
                {
                    prefixLength = aPrefix;
                }
                return;
            }

            match = Regex.Match(mechanism, "^mx(:([^\\/]*)){0,1}(\\/(\\d+)){0,1}$");
            if (match.Success)
            {
                mechanism = "mx";
                string mxDomain = match.Groups[2].Value;
                domain = expandMacro(mxDomain);
                int mxPrefix;
                if (int.TryParse(match.Groups[4].Value, out mxPrefix))
                {
                    prefixLength = mxPrefix;
                }
                return;
            }

            match = Regex.Match(mechanism, "^ptr(:([^\\/]*)){0,1}$");
            if (match.Success)
            {
                mechanism = "ptr";
                string ptrDomain = match.Groups[2].Value;
                domain = expandMacro(ptrDomain);
                return;
            }

            // ip4 requires the colon. For "-ip4:" with an address and "/24", IPString is the
            // address text, prefixLength is 24 and GetReturnValue gives "fail". Without a prefix,
            // prefixLength stays -1.
            match = Regex.Match(mechanism, "^ip4(:([^\\/]*))(\\/(\\d+)){0,1}$");
            if (match.Success)
            {
                mechanism = "ip4";
                IPString = match.Groups[2].Value;
                int ip4Prefix;
                if (int.TryParse(match.Groups[4].Value, out ip4Prefix))
                {
                    prefixLength = ip4Prefix;
                }
                return;
            }

            // Unlike ip4, an absent prefix here becomes 128, the full IPv6 length.
            match = Regex.Match(mechanism, "^ip6(:([^\\/]*))(\\/(\\d+)){0,1}$");
            if (match.Success)
            {
                mechanism = "ip6";
                IPString = match.Groups[2].Value;
                int ip6Prefix;
                if (int.TryParse(match.Groups[4].Value, out ip6Prefix))
                {
                    prefixLength = ip6Prefix;
                    return;
                }
                prefixLength = 128;
                return;
            }

            // exists requires the colon and stores its domain without passing it through
            // expandMacro.
            match = Regex.Match(mechanism, "^exists(:([^\\/]*))$");
            if (match.Success)
            {
                mechanism = "exists";
                domain = match.Groups[2].Value;
                return;
            }

            mechanism = "unknown";
        }
    }
}
