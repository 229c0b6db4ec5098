/*
 * Caches DNS lookups by domain and record type, keeping the most recently used entries and
 * evicting the least recently used once CacheLimit is reached. A linked list holds recency order,
 * and a dictionary maps each key to its list node, with both guarded by one static lock. Timeouts
 * and the limit are read from the registry once, when the type initializes, and fall back to
 * defaults. Resolve returns fresh hits and moves them to the front. It refetches expired entries,
 * fetches misses, and caches null results with a shorter life. Any failure inside the cache logic
 * falls back to an uncached DNSResolver call.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SPFLookup
{
    class DNSCache
    {
        /// <summary>
        /// The most recently used entry is at the front and the eldest at the back. It must hold
        /// exactly the entries nodesByKey points to, so every removal and insertion touches both.
        /// </summary>
        private static LinkedList<DNSCacheEntry> entries = new LinkedList<DNSCacheEntry>();
        private static Dictionary<String, LinkedListNode<DNSCacheEntry>> nodesByKey = new Dictionary<string, LinkedListNode<DNSCacheEntry>>();
        /// <summary>
        /// Guards both collections; Resolve holds it across the DNSResolver call, so other lookups
        /// wait while a fetch runs.
        /// </summary>
        private static object cacheLock = new object();



        /// <summary>
        /// When false, Resolve skips the cache and queries DNSResolver directly.
        /// </summary>
        public static readonly bool DNSCacheOn = true;

        /// <summary>
        /// Seconds; 43200 is twelve hours.
        /// </summary>
        public static readonly Int32 CacheTimeOutDefault = 43200;

        public static readonly int CacheTimeOut = GetCacheTimeOutFromReg();

        public static readonly Int32 CacheTimeOutForNullRecordsDefault = 60;

        public static readonly Int32 CacheTimeOutForNullRecords = GetCacheTimeOutForNullRecordsFromReg();

        /// <summary>
        /// Back-dating a null result by this many seconds makes it expire after
        /// CacheTimeOutForNullRecords seconds instead of CacheTimeOut. With defaults, 43200 - 60 =
        /// 43140, so the entry starts 43140 seconds old and passes 43200 after 60 more. Field
        /// initializers run in textual order, so CacheTimeOutForNullRecords is already set here.
        /// </summary>
        public static readonly Int32 NullOffset = GetCacheTimeOutFromReg() - CacheTimeOutForNullRecords;

        public static readonly Int32 CacheLimitDefault = 5000;

        /// <summary>
        /// Checked only when a new key is added, so the entry count never grows past it.
        /// </summary>
        public static readonly Int32 CacheLimit = GetCacheLimitFromReg();

        /// <summary>
        /// Opens the key named by SPFResolver.AntiSpamRegKey under HKLM read-only. A missing key or
        /// value yields the default, and any exception, such as a value Convert.ToInt32 cannot
        /// parse, is logged and also yields the default. The two readers below follow the same
        /// pattern.
        /// </summary>
        public static Int32 GetCacheTimeOutForNullRecordsFromReg()
        {
            try
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: GetCacheTimeOutForNullRecordsFromReg called");
                Microsoft.Win32.RegistryKey hKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SPFResolver.AntiSpamRegKey, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                if (hKey == null)
                    return DNSCache.CacheTimeOutForNullRecordsDefault;
                object value = hKey.GetValue("CacheTimeOutForNullRecords", DNSCache.CacheTimeOutForNullRecordsDefault);
                hKey.Close();
                Int32 cacheTimeOutForNullRecords = Convert.ToInt32(value);
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: GetCacheTimeOutForNullRecordsFromReg done");
                return cacheTimeOutForNullRecords;
            }
            catch (Exception ex)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] GetCacheTimeOutForNullRecordsFromReg Exception (Using default values instead) : + " + ex.ToString());
                return DNSCache.CacheTimeOutForNullRecordsDefault;
            }
        }

        public static Int32 GetCacheLimitFromReg()
        {
            try
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: GetCacheLimitFromReg called");
                Microsoft.Win32.RegistryKey hKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SPFResolver.AntiSpamRegKey, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                if (hKey == null)
                    return DNSCache.CacheLimitDefault;
                object value = hKey.GetValue("SPFCacheMaxEntries", DNSCache.CacheLimitDefault);
                hKey.Close();
                Int32 cacheLimit = Convert.ToInt32(value);
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: GetCacheLimitFromReg done");
                return cacheLimit;
            }
            catch (Exception ex)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] GetCacheLimitFromReg Exception (Using default values instead) : + " + ex.ToString());
                return DNSCache.CacheLimitDefault;
            }
        }

        public static Int32 GetCacheTimeOutFromReg()
        {
            try
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: GetCacheTimeOutFromReg called");
                Microsoft.Win32.RegistryKey hKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SPFResolver.AntiSpamRegKey, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                if (hKey == null)
                    return DNSCache.CacheTimeOutDefault;
                object value = hKey.GetValue("SPFCacheTimeoutSec", DNSCache.CacheTimeOutDefault);
                hKey.Close();
                Int32 cacheTimeOut = Convert.ToInt32(value);
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: GetCacheTimeOutFromReg done");
                return cacheTimeOut;
            }
            catch (Exception ex)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] GetCacheTimeOutFromReg Exception (Using default values instead) : + " + ex.ToString());
                return DNSCache.CacheTimeOutDefault;
            }
        }



        /// <summary>
        /// Returns records for domain and type from the cache when fresh; null results are cached
        /// too, so a failing lookup is not repeated against DNS until its null entry expires.
        /// </summary>
        public static List<Record> Resolve(string domain, string type = "TXT")
        {
            if (DNSCache.DNSCacheOn)
            {
                try
                {
                    // Key format is domain+type, for example example.com+TXT; eviction rebuilds
                    // the key the same way from an entry's Domain and Type.
                    string cacheKey = domain + "+" + type;

                    lock (cacheLock)
                    {

                        LinkedListNode<DNSCacheEntry> entryNode;
                        DNSCacheEntry entry;
                        if (nodesByKey.TryGetValue(cacheKey, out entryNode))
                        {
                            RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: SPF Cache Hit for : " + domain + "(" + type + ")!");
                            entry = entryNode.Value;
                            // Age in seconds of the entry, measured from its Timestamp in local
                            // DateTime ticks.
                            double ts = TimeSpan.FromTicks(DateTime.Now.Ticks - entry.Timestamp).TotalSeconds;
                            // Only an age strictly above CacheTimeOut counts as expired.
                            if (ts > CacheTimeOut)
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: SPF Cache Timeout! Refetching Records...");
                                // The stale entry leaves both collections before the refetch; one
                                // entry goes and one comes back, so the count is unchanged and
                                // this path needs no eviction check.
                                entries.Remove(entryNode);
                                nodesByKey.Remove(cacheKey);
                                List<Record> records = DNSResolver.Resolve(domain, type);
                                DNSCacheEntry newEntry = new DNSCacheEntry();
                                newEntry.Domain = domain;
                                newEntry.Type = type;
                                if (records == null)
                                {
                                    // Back-dated by NullOffset so this null entry expires after
                                    // CacheTimeOutForNullRecords seconds.
                                    newEntry.Timestamp = DateTime.Now.Ticks - (NullOffset * TimeSpan.TicksPerSecond);
                                    RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: SPF NULL Record! This record will timeout in " + TimeSpan.FromTicks(newEntry.Timestamp + (TimeSpan.TicksPerSecond * CacheTimeOut) - DateTime.Now.Ticks).TotalSeconds + " Secs.");

                                }
                                else
                                {
                                    newEntry.Timestamp = DateTime.Now.Ticks;
                                    RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: SPF NON NULL Record! This record will timeout in " + TimeSpan.FromTicks(newEntry.Timestamp + (TimeSpan.TicksPerSecond * CacheTimeOut) - DateTime.Now.Ticks).TotalSeconds + " Secs.");

                                }
                                newEntry.Records = records;

                                // AddFirst returns the new node, which the dictionary keeps so a
                                // later hit can move or remove it directly.
                                nodesByKey[cacheKey] = entries.AddFirst(newEntry);
                                return records;
                            }
                            else
                            {
                                // Moves a fresh hit to the front; AddFirst creates a new node, so
                                // the dictionary's node is replaced with it.
                                entries.Remove(entryNode);
                                nodesByKey[cacheKey] = entries.AddFirst(entry);
                                return entry.Records;
                            }
                        }
                        else
                        {
                            //Not Found in Cache fetch it
                            List<Record> records = DNSResolver.Resolve(domain, type);
                            DNSCacheEntry newEntry = new DNSCacheEntry();
                            newEntry.Domain = domain;
                            newEntry.Type = type;
                            if (records == null)
                            {
                                newEntry.Timestamp = DateTime.Now.Ticks - (NullOffset * TimeSpan.TicksPerSecond);
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: SPF NULL Record! This record will timeout in " + TimeSpan.FromTicks(newEntry.Timestamp + (TimeSpan.TicksPerSecond * CacheTimeOut) - DateTime.Now.Ticks).TotalSeconds + " Secs.");

                            }
                            else
                            {
                                newEntry.Timestamp = DateTime.Now.Ticks;
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: SPF NON NULL Record! This record will timeout in " + TimeSpan.FromTicks(newEntry.Timestamp + (TimeSpan.TicksPerSecond * CacheTimeOut) - DateTime.Now.Ticks).TotalSeconds + " Secs.");

                            }
                            newEntry.Records = records;

                            // At the limit, the back entry, the least recently used, is dropped
                            // from both collections before the new one goes in, so with the
                            // default of 5000 the count stays at 5000.
                            if (entries.Count == DNSCache.CacheLimit)
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: SPF Cache Overflow, Limit: " + CacheLimit.ToString() + " !");
                                DNSCacheEntry eldest = entries.Last.Value;
                                string eldestKey = eldest.Domain + "+" + eldest.Type;
                                nodesByKey.Remove(eldestKey);
                                entries.RemoveLast();
                            }

                            nodesByKey[cacheKey] = entries.AddFirst(newEntry);

                            return newEntry.Records;

                        }

                    }
                    
                }
                catch (Exception e )
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.kMcLogDebug, "[ZenleRenTxAgent]: [SPF] Cache Failure! " + e.ToString());
                    return DNSResolver.Resolve(domain, type);

                }
            }
            else
            {
                return DNSResolver.Resolve(domain, type);
            }
        }
    }
}
