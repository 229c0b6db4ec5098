/*
 * Holds one cached lookup: its domain and type, the tick time its age counts from, and its
 * records, which may be null.
 */
using System;
using System.Collections.Generic;

namespace SPFLookup
{
    class DNSCacheEntry
    {
        public String Domain { get; set; }
        public String Type { get; set; }
        public Int64 Timestamp { get; set; }
        public List<Record> Records { get; set; }
    }
}
