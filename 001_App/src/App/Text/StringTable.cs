namespace App.Text
{
    internal partial class StringTable
    {
        /// <summary>
        /// Every accessor in this class works the same way. It reads the cache slot for its own id.
        /// Only when that slot is null does it call DecodeAndCache, passing the same id, a start
        /// position in the packed store and a length. Because of ??, the first call returns
        /// DecodeAndCache's result directly and later calls return the slot. If the slot is still
        /// null after decoding, every call decodes again.
        /// </summary>
        public static string GetString2179()
        {
            // In every accessor here, the index read from Cache and the first argument to
            // DecodeAndCache are the same number. Keep them equal when adding or copying an
            // accessor. Otherwise the lookup checks one slot while the decode is asked for a
            // different id.
            return StringTable.Cache[2179] ?? StringTable.DecodeAndCache(2179, 87932, 60);
        }

        public static string GetString2180()
        {
            // A length of 3 from 87992 ends at 87995, which is the start given for id 2181.
            return StringTable.Cache[2180] ?? StringTable.DecodeAndCache(2180, 87992, 3);
        }

        public static string GetString2181()
        {
            return StringTable.Cache[2181] ?? StringTable.DecodeAndCache(2181, 87995, 17);
        }

        public static string GetString2182()
        {
            return StringTable.Cache[2182] ?? StringTable.DecodeAndCache(2182, 88012, 63);
        }

        public static string GetString2183()
        {
            return StringTable.Cache[2183] ?? StringTable.DecodeAndCache(2183, 88075, 4);
        }

        public static string GetString2184()
        {
            return StringTable.Cache[2184] ?? StringTable.DecodeAndCache(2184, 88079, 22);
        }

        public static string GetString2185()
        {
            return StringTable.Cache[2185] ?? StringTable.DecodeAndCache(2185, 88101, 74);
        }

        public static string GetString2186()
        {
            return StringTable.Cache[2186] ?? StringTable.DecodeAndCache(2186, 88175, 41);
        }

        public static string GetString2187()
        {
            return StringTable.Cache[2187] ?? StringTable.DecodeAndCache(2187, 88216, 42);
        }

        public static string GetString2188()
        {
            return StringTable.Cache[2188] ?? StringTable.DecodeAndCache(2188, 88258, 14);
        }

        public static string GetString2189()
        {
            return StringTable.Cache[2189] ?? StringTable.DecodeAndCache(2189, 88272, 29);
        }

        public static string GetString2190()
        {
            return StringTable.Cache[2190] ?? StringTable.DecodeAndCache(2190, 88301, 77);
        }

        public static string GetString2191()
        {
            return StringTable.Cache[2191] ?? StringTable.DecodeAndCache(2191, 88378, 63);
        }

        public static string GetString2192()
        {
            return StringTable.Cache[2192] ?? StringTable.DecodeAndCache(2192, 88441, 9);
        }

        public static string GetString2193()
        {
            return StringTable.Cache[2193] ?? StringTable.DecodeAndCache(2193, 88450, 31);
        }

        public static string GetString2194()
        {
            return StringTable.Cache[2194] ?? StringTable.DecodeAndCache(2194, 88481, 60);
        }

        public static string GetString2195()
        {
            return StringTable.Cache[2195] ?? StringTable.DecodeAndCache(2195, 88541, 14);
        }

        public static string GetString2196()
        {
            return StringTable.Cache[2196] ?? StringTable.DecodeAndCache(2196, 88555, 78);
        }

        public static string GetString2197()
        {
            return StringTable.Cache[2197] ?? StringTable.DecodeAndCache(2197, 88633, 10);
        }

        public static string GetString2198()
        {
            return StringTable.Cache[2198] ?? StringTable.DecodeAndCache(2198, 88643, 32);
        }

        public static string GetString2199()
        {
            return StringTable.Cache[2199] ?? StringTable.DecodeAndCache(2199, 88675, 78);
        }

        public static string GetString2200()
        {
            // Length 1 is the shortest length in this file; no entry here has length zero. The
            // next start is therefore only one past this one: 88753 + 1 = 88754.
            return StringTable.Cache[2200] ?? StringTable.DecodeAndCache(2200, 88753, 1);
        }

        public static string GetString2201()
        {
            return StringTable.Cache[2201] ?? StringTable.DecodeAndCache(2201, 88754, 12);
        }

        public static string GetString2202()
        {
            return StringTable.Cache[2202] ?? StringTable.DecodeAndCache(2202, 88766, 63);
        }

        public static string GetString2203()
        {
            return StringTable.Cache[2203] ?? StringTable.DecodeAndCache(2203, 88829, 8);
        }

        public static string GetString2204()
        {
            return StringTable.Cache[2204] ?? StringTable.DecodeAndCache(2204, 88837, 44);
        }

        public static string GetString2205()
        {
            return StringTable.Cache[2205] ?? StringTable.DecodeAndCache(2205, 88881, 92);
        }

        public static string GetString2206()
        {
            return StringTable.Cache[2206] ?? StringTable.DecodeAndCache(2206, 88973, 19);
        }

        public static string GetString2207()
        {
            return StringTable.Cache[2207] ?? StringTable.DecodeAndCache(2207, 88992, 82);
        }

        public static string GetString2208()
        {
            return StringTable.Cache[2208] ?? StringTable.DecodeAndCache(2208, 89074, 13);
        }

        public static string GetString2209()
        {
            return StringTable.Cache[2209] ?? StringTable.DecodeAndCache(2209, 89087, 33);
        }

        public static string GetString2210()
        {
            // 89120 + 128 = 89248. Long entries follow the same end-to-end rule as short ones, so
            // the next start jumps by the full length.
            return StringTable.Cache[2210] ?? StringTable.DecodeAndCache(2210, 89120, 128);
        }

        public static string GetString2211()
        {
            return StringTable.Cache[2211] ?? StringTable.DecodeAndCache(2211, 89248, 15);
        }

        public static string GetString2212()
        {
            return StringTable.Cache[2212] ?? StringTable.DecodeAndCache(2212, 89263, 6);
        }

        public static string GetString2213()
        {
            return StringTable.Cache[2213] ?? StringTable.DecodeAndCache(2213, 89269, 105);
        }

        public static string GetString2214()
        {
            return StringTable.Cache[2214] ?? StringTable.DecodeAndCache(2214, 89374, 13);
        }

        public static string GetString2215()
        {
            return StringTable.Cache[2215] ?? StringTable.DecodeAndCache(2215, 89387, 30);
        }

        public static string GetString2216()
        {
            return StringTable.Cache[2216] ?? StringTable.DecodeAndCache(2216, 89417, 89);
        }

        public static string GetString2217()
        {
            return StringTable.Cache[2217] ?? StringTable.DecodeAndCache(2217, 89506, 16);
        }

        public static string GetString2218()
        {
            return StringTable.Cache[2218] ?? StringTable.DecodeAndCache(2218, 89522, 11);
        }

        public static string GetString2219()
        {
            return StringTable.Cache[2219] ?? StringTable.DecodeAndCache(2219, 89533, 91);
        }

        public static string GetString2220()
        {
            return StringTable.Cache[2220] ?? StringTable.DecodeAndCache(2220, 89624, 11);
        }

        public static string GetString2221()
        {
            return StringTable.Cache[2221] ?? StringTable.DecodeAndCache(2221, 89635, 47);
        }

        public static string GetString2222()
        {
            return StringTable.Cache[2222] ?? StringTable.DecodeAndCache(2222, 89682, 82);
        }

        public static string GetString2223()
        {
            // Another length-1 entry. 89764 + 1 = 89765, the start for id 2224.
            return StringTable.Cache[2223] ?? StringTable.DecodeAndCache(2223, 89764, 1);
        }

        public static string GetString2224()
        {
            return StringTable.Cache[2224] ?? StringTable.DecodeAndCache(2224, 89765, 19);
        }

        public static string GetString2225()
        {
            return StringTable.Cache[2225] ?? StringTable.DecodeAndCache(2225, 89784, 34);
        }

        public static string GetString2226()
        {
            return StringTable.Cache[2226] ?? StringTable.DecodeAndCache(2226, 89818, 7);
        }

        public static string GetString2227()
        {
            return StringTable.Cache[2227] ?? StringTable.DecodeAndCache(2227, 89825, 41);
        }

        public static string GetString2228()
        {
            return StringTable.Cache[2228] ?? StringTable.DecodeAndCache(2228, 89866, 96);
        }

        public static string GetString2229()
        {
            return StringTable.Cache[2229] ?? StringTable.DecodeAndCache(2229, 89962, 13);
        }

        public static string GetString2230()
        {
            return StringTable.Cache[2230] ?? StringTable.DecodeAndCache(2230, 89975, 4);
        }

        public static string GetString2231()
        {
            return StringTable.Cache[2231] ?? StringTable.DecodeAndCache(2231, 89979, 96);
        }

        public static string GetString2232()
        {
            return StringTable.Cache[2232] ?? StringTable.DecodeAndCache(2232, 90075, 10);
        }

        public static string GetString2233()
        {
            return StringTable.Cache[2233] ?? StringTable.DecodeAndCache(2233, 90085, 57);
        }

        public static string GetString2234()
        {
            return StringTable.Cache[2234] ?? StringTable.DecodeAndCache(2234, 90142, 114);
        }

        public static string GetString2235()
        {
            return StringTable.Cache[2235] ?? StringTable.DecodeAndCache(2235, 90256, 14);
        }

        public static string GetString2236()
        {
            return StringTable.Cache[2236] ?? StringTable.DecodeAndCache(2236, 90270, 115);
        }

        public static string GetString2237()
        {
            return StringTable.Cache[2237] ?? StringTable.DecodeAndCache(2237, 90385, 11);
        }

        public static string GetString2238()
        {
            return StringTable.Cache[2238] ?? StringTable.DecodeAndCache(2238, 90396, 51);
        }

        public static string GetString2239()
        {
            return StringTable.Cache[2239] ?? StringTable.DecodeAndCache(2239, 90447, 93);
        }

        public static string GetString2240()
        {
            // 90540 + 1 = 90541. Several single-length entries in this block sit just before a
            // longer one. The chaining rule is the same whatever the length.
            return StringTable.Cache[2240] ?? StringTable.DecodeAndCache(2240, 90540, 1);
        }

        public static string GetString2241()
        {
            return StringTable.Cache[2241] ?? StringTable.DecodeAndCache(2241, 90541, 13);
        }

        public static string GetString2242()
        {
            return StringTable.Cache[2242] ?? StringTable.DecodeAndCache(2242, 90554, 108);
        }

        public static string GetString2243()
        {
            return StringTable.Cache[2243] ?? StringTable.DecodeAndCache(2243, 90662, 13);
        }

        public static string GetString2244()
        {
            return StringTable.Cache[2244] ?? StringTable.DecodeAndCache(2244, 90675, 56);
        }

        public static string GetString2245()
        {
            return StringTable.Cache[2245] ?? StringTable.DecodeAndCache(2245, 90731, 99);
        }

        public static string GetString2246()
        {
            return StringTable.Cache[2246] ?? StringTable.DecodeAndCache(2246, 90830, 18);
        }

        public static string GetString2247()
        {
            return StringTable.Cache[2247] ?? StringTable.DecodeAndCache(2247, 90848, 103);
        }

        public static string GetString2248()
        {
            return StringTable.Cache[2248] ?? StringTable.DecodeAndCache(2248, 90951, 11);
        }

        public static string GetString2249()
        {
            return StringTable.Cache[2249] ?? StringTable.DecodeAndCache(2249, 90962, 8);
        }

        public static string GetString2250()
        {
            return StringTable.Cache[2250] ?? StringTable.DecodeAndCache(2250, 90970, 18);
        }

        public static string GetString2251()
        {
            return StringTable.Cache[2251] ?? StringTable.DecodeAndCache(2251, 90988, 121);
        }

        public static string GetString2252()
        {
            return StringTable.Cache[2252] ?? StringTable.DecodeAndCache(2252, 91109, 31);
        }

        public static string GetString2253()
        {
            return StringTable.Cache[2253] ?? StringTable.DecodeAndCache(2253, 91140, 1);
        }

        public static string GetString2254()
        {
            return StringTable.Cache[2254] ?? StringTable.DecodeAndCache(2254, 91141, 15);
        }

        public static string GetString2255()
        {
            return StringTable.Cache[2255] ?? StringTable.DecodeAndCache(2255, 91156, 122);
        }

        public static string GetString2256()
        {
            return StringTable.Cache[2256] ?? StringTable.DecodeAndCache(2256, 91278, 12);
        }

        public static string GetString2257()
        {
            return StringTable.Cache[2257] ?? StringTable.DecodeAndCache(2257, 91290, 35);
        }

        public static string GetString2258()
        {
            return StringTable.Cache[2258] ?? StringTable.DecodeAndCache(2258, 91325, 1);
        }

        public static string GetString2259()
        {
            return StringTable.Cache[2259] ?? StringTable.DecodeAndCache(2259, 91326, 16);
        }

        public static string GetString2260()
        {
            return StringTable.Cache[2260] ?? StringTable.DecodeAndCache(2260, 91342, 157);
        }

        public static string GetString2261()
        {
            return StringTable.Cache[2261] ?? StringTable.DecodeAndCache(2261, 91499, 13);
        }

        public static string GetString2262()
        {
            return StringTable.Cache[2262] ?? StringTable.DecodeAndCache(2262, 91512, 44);
        }

        public static string GetString2263()
        {
            return StringTable.Cache[2263] ?? StringTable.DecodeAndCache(2263, 91556, 18);
        }

        public static string GetString2264()
        {
            return StringTable.Cache[2264] ?? StringTable.DecodeAndCache(2264, 91574, 155);
        }

        public static string GetString2265()
        {
            return StringTable.Cache[2265] ?? StringTable.DecodeAndCache(2265, 91729, 10);
        }

        public static string GetString2266()
        {
            return StringTable.Cache[2266] ?? StringTable.DecodeAndCache(2266, 91739, 27);
        }

        public static string GetString2267()
        {
            return StringTable.Cache[2267] ?? StringTable.DecodeAndCache(2267, 91766, 1);
        }

        public static string GetString2268()
        {
            return StringTable.Cache[2268] ?? StringTable.DecodeAndCache(2268, 91767, 15);
        }

        public static string GetString2269()
        {
            return StringTable.Cache[2269] ?? StringTable.DecodeAndCache(2269, 91782, 142);
        }

        public static string GetString2270()
        {
            return StringTable.Cache[2270] ?? StringTable.DecodeAndCache(2270, 91924, 10);
        }

        public static string GetString2271()
        {
            return StringTable.Cache[2271] ?? StringTable.DecodeAndCache(2271, 91934, 51);
        }

        public static string GetString2272()
        {
            return StringTable.Cache[2272] ?? StringTable.DecodeAndCache(2272, 91985, 1);
        }

        public static string GetString2273()
        {
            return StringTable.Cache[2273] ?? StringTable.DecodeAndCache(2273, 91986, 35);
        }

        public static string GetString2274()
        {
            return StringTable.Cache[2274] ?? StringTable.DecodeAndCache(2274, 92021, 119);
        }

        public static string GetString2275()
        {
            return StringTable.Cache[2275] ?? StringTable.DecodeAndCache(2275, 92140, 12);
        }

        public static string GetString2276()
        {
            return StringTable.Cache[2276] ?? StringTable.DecodeAndCache(2276, 92152, 50);
        }

        public static string GetString2277()
        {
            return StringTable.Cache[2277] ?? StringTable.DecodeAndCache(2277, 92202, 21);
        }

        public static string GetString2278()
        {
            return StringTable.Cache[2278] ?? StringTable.DecodeAndCache(2278, 92223, 119);
        }

        public static string GetString2279()
        {
            return StringTable.Cache[2279] ?? StringTable.DecodeAndCache(2279, 92342, 15);
        }

        public static string GetString2280()
        {
            return StringTable.Cache[2280] ?? StringTable.DecodeAndCache(2280, 92357, 27);
        }

        public static string GetString2281()
        {
            return StringTable.Cache[2281] ?? StringTable.DecodeAndCache(2281, 92384, 1);
        }

        public static string GetString2282()
        {
            return StringTable.Cache[2282] ?? StringTable.DecodeAndCache(2282, 92385, 13);
        }

        public static string GetString2283()
        {
            return StringTable.Cache[2283] ?? StringTable.DecodeAndCache(2283, 92398, 103);
        }

        public static string GetString2284()
        {
            return StringTable.Cache[2284] ?? StringTable.DecodeAndCache(2284, 92501, 13);
        }

        public static string GetString2285()
        {
            return StringTable.Cache[2285] ?? StringTable.DecodeAndCache(2285, 92514, 34);
        }

        public static string GetString2286()
        {
            return StringTable.Cache[2286] ?? StringTable.DecodeAndCache(2286, 92548, 1);
        }

        public static string GetString2287()
        {
            return StringTable.Cache[2287] ?? StringTable.DecodeAndCache(2287, 92549, 38);
        }

        public static string GetString2288()
        {
            return StringTable.Cache[2288] ?? StringTable.DecodeAndCache(2288, 92587, 1);
        }

        public static string GetString2289()
        {
            return StringTable.Cache[2289] ?? StringTable.DecodeAndCache(2289, 92588, 12);
        }

        public static string GetString2290()
        {
            return StringTable.Cache[2290] ?? StringTable.DecodeAndCache(2290, 92600, 17);
        }

        public static string GetString2291()
        {
            return StringTable.Cache[2291] ?? StringTable.DecodeAndCache(2291, 92617, 13);
        }

        public static string GetString2292()
        {
            return StringTable.Cache[2292] ?? StringTable.DecodeAndCache(2292, 92630, 33);
        }

        public static string GetString2293()
        {
            return StringTable.Cache[2293] ?? StringTable.DecodeAndCache(2293, 92663, 15);
        }

        public static string GetString2294()
        {
            return StringTable.Cache[2294] ?? StringTable.DecodeAndCache(2294, 92678, 16);
        }

        public static string GetString2295()
        {
            return StringTable.Cache[2295] ?? StringTable.DecodeAndCache(2295, 92694, 16);
        }

        public static string GetString2296()
        {
            return StringTable.Cache[2296] ?? StringTable.DecodeAndCache(2296, 92710, 49);
        }

        public static string GetString2297()
        {
            return StringTable.Cache[2297] ?? StringTable.DecodeAndCache(2297, 92759, 1);
        }

        public static string GetString2298()
        {
            return StringTable.Cache[2298] ?? StringTable.DecodeAndCache(2298, 92760, 65);
        }

        public static string GetString2299()
        {
            return StringTable.Cache[2299] ?? StringTable.DecodeAndCache(2299, 92825, 41);
        }

        public static string GetString2300()
        {
            return StringTable.Cache[2300] ?? StringTable.DecodeAndCache(2300, 92866, 18);
        }

        public static string GetString2301()
        {
            return StringTable.Cache[2301] ?? StringTable.DecodeAndCache(2301, 92884, 77);
        }

        public static string GetString2302()
        {
            return StringTable.Cache[2302] ?? StringTable.DecodeAndCache(2302, 92961, 71);
        }

        public static string GetString2303()
        {
            return StringTable.Cache[2303] ?? StringTable.DecodeAndCache(2303, 93032, 10);
        }

        public static string GetString2304()
        {
            return StringTable.Cache[2304] ?? StringTable.DecodeAndCache(2304, 93042, 72);
        }

        public static string GetString2305()
        {
            return StringTable.Cache[2305] ?? StringTable.DecodeAndCache(2305, 93114, 10);
        }

        public static string GetString2306()
        {
            return StringTable.Cache[2306] ?? StringTable.DecodeAndCache(2306, 93124, 146);
        }

        public static string GetString2307()
        {
            return StringTable.Cache[2307] ?? StringTable.DecodeAndCache(2307, 93270, 91);
        }

        public static string GetString2308()
        {
            return StringTable.Cache[2308] ?? StringTable.DecodeAndCache(2308, 93361, 54);
        }

        public static string GetString2309()
        {
            return StringTable.Cache[2309] ?? StringTable.DecodeAndCache(2309, 93415, 59);
        }

        public static string GetString2310()
        {
            return StringTable.Cache[2310] ?? StringTable.DecodeAndCache(2310, 93474, 70);
        }

        public static string GetString2311()
        {
            return StringTable.Cache[2311] ?? StringTable.DecodeAndCache(2311, 93544, 20);
        }

        public static string GetString2312()
        {
            return StringTable.Cache[2312] ?? StringTable.DecodeAndCache(2312, 93564, 40);
        }

        public static string GetString2313()
        {
            return StringTable.Cache[2313] ?? StringTable.DecodeAndCache(2313, 93604, 40);
        }

        public static string GetString2314()
        {
            return StringTable.Cache[2314] ?? StringTable.DecodeAndCache(2314, 93644, 44);
        }

        public static string GetString2315()
        {
            return StringTable.Cache[2315] ?? StringTable.DecodeAndCache(2315, 93688, 7);
        }

        public static string GetString2316()
        {
            return StringTable.Cache[2316] ?? StringTable.DecodeAndCache(2316, 93695, 8);
        }

        public static string GetString2317()
        {
            return StringTable.Cache[2317] ?? StringTable.DecodeAndCache(2317, 93703, 9);
        }

        public static string GetString2318()
        {
            return StringTable.Cache[2318] ?? StringTable.DecodeAndCache(2318, 93712, 13);
        }

        public static string GetString2319()
        {
            return StringTable.Cache[2319] ?? StringTable.DecodeAndCache(2319, 93725, 19);
        }

        public static string GetString2320()
        {
            return StringTable.Cache[2320] ?? StringTable.DecodeAndCache(2320, 93744, 12);
        }

        public static string GetString2321()
        {
            return StringTable.Cache[2321] ?? StringTable.DecodeAndCache(2321, 93756, 11);
        }

        public static string GetString2322()
        {
            return StringTable.Cache[2322] ?? StringTable.DecodeAndCache(2322, 93767, 6);
        }

        public static string GetString2323()
        {
            return StringTable.Cache[2323] ?? StringTable.DecodeAndCache(2323, 93773, 8);
        }

        public static string GetString2324()
        {
            return StringTable.Cache[2324] ?? StringTable.DecodeAndCache(2324, 93781, 4);
        }

        public static string GetString2325()
        {
            // 184 is the longest length in this file. 93785 + 184 = 93969, the start for id 2326.
            return StringTable.Cache[2325] ?? StringTable.DecodeAndCache(2325, 93785, 184);
        }

        public static string GetString2326()
        {
            return StringTable.Cache[2326] ?? StringTable.DecodeAndCache(2326, 93969, 54);
        }

        public static string GetString2327()
        {
            // A run of very short entries follows: 94023 with length 2 ends at 94025, and that
            // entry has length 1, so id 2329 starts at 94026. Miscounting any of these by one
            // shifts every later start in the file.
            return StringTable.Cache[2327] ?? StringTable.DecodeAndCache(2327, 94023, 2);
        }

        public static string GetString2328()
        {
            return StringTable.Cache[2328] ?? StringTable.DecodeAndCache(2328, 94025, 1);
        }

        public static string GetString2329()
        {
            return StringTable.Cache[2329] ?? StringTable.DecodeAndCache(2329, 94026, 19);
        }

        public static string GetString2330()
        {
            return StringTable.Cache[2330] ?? StringTable.DecodeAndCache(2330, 94045, 5);
        }

        public static string GetString2331()
        {
            return StringTable.Cache[2331] ?? StringTable.DecodeAndCache(2331, 94050, 2);
        }

        public static string GetString2332()
        {
            return StringTable.Cache[2332] ?? StringTable.DecodeAndCache(2332, 94052, 28);
        }

        public static string GetString2333()
        {
            return StringTable.Cache[2333] ?? StringTable.DecodeAndCache(2333, 94080, 54);
        }

        public static string GetString2334()
        {
            return StringTable.Cache[2334] ?? StringTable.DecodeAndCache(2334, 94134, 68);
        }

        public static string GetString2335()
        {
            return StringTable.Cache[2335] ?? StringTable.DecodeAndCache(2335, 94202, 50);
        }

        public static string GetString2336()
        {
            return StringTable.Cache[2336] ?? StringTable.DecodeAndCache(2336, 94252, 15);
        }

        public static string GetString2337()
        {
            return StringTable.Cache[2337] ?? StringTable.DecodeAndCache(2337, 94267, 32);
        }

        public static string GetString2338()
        {
            return StringTable.Cache[2338] ?? StringTable.DecodeAndCache(2338, 94299, 24);
        }

        public static string GetString2339()
        {
            return StringTable.Cache[2339] ?? StringTable.DecodeAndCache(2339, 94323, 85);
        }

        public static string GetString2340()
        {
            return StringTable.Cache[2340] ?? StringTable.DecodeAndCache(2340, 94408, 56);
        }

        public static string GetString2341()
        {
            return StringTable.Cache[2341] ?? StringTable.DecodeAndCache(2341, 94464, 36);
        }

        public static string GetString2342()
        {
            return StringTable.Cache[2342] ?? StringTable.DecodeAndCache(2342, 94500, 20);
        }

        public static string GetString2343()
        {
            return StringTable.Cache[2343] ?? StringTable.DecodeAndCache(2343, 94520, 10);
        }

        public static string GetString2344()
        {
            return StringTable.Cache[2344] ?? StringTable.DecodeAndCache(2344, 94530, 18);
        }

        public static string GetString2345()
        {
            return StringTable.Cache[2345] ?? StringTable.DecodeAndCache(2345, 94548, 4);
        }

        public static string GetString2346()
        {
            return StringTable.Cache[2346] ?? StringTable.DecodeAndCache(2346, 94552, 16);
        }

        public static string GetString2347()
        {
            return StringTable.Cache[2347] ?? StringTable.DecodeAndCache(2347, 94568, 3);
        }

        public static string GetString2348()
        {
            return StringTable.Cache[2348] ?? StringTable.DecodeAndCache(2348, 94571, 21);
        }

        public static string GetString2349()
        {
            return StringTable.Cache[2349] ?? StringTable.DecodeAndCache(2349, 94592, 20);
        }

        public static string GetString2350()
        {
            return StringTable.Cache[2350] ?? StringTable.DecodeAndCache(2350, 94612, 13);
        }

        public static string GetString2351()
        {
            return StringTable.Cache[2351] ?? StringTable.DecodeAndCache(2351, 94625, 2);
        }

        public static string GetString2352()
        {
            return StringTable.Cache[2352] ?? StringTable.DecodeAndCache(2352, 94627, 12);
        }

        public static string GetString2353()
        {
            return StringTable.Cache[2353] ?? StringTable.DecodeAndCache(2353, 94639, 15);
        }

        public static string GetString2354()
        {
            return StringTable.Cache[2354] ?? StringTable.DecodeAndCache(2354, 94654, 2);
        }

        public static string GetString2355()
        {
            return StringTable.Cache[2355] ?? StringTable.DecodeAndCache(2355, 94656, 13);
        }

        public static string GetString2356()
        {
            return StringTable.Cache[2356] ?? StringTable.DecodeAndCache(2356, 94669, 39);
        }

        public static string GetString2357()
        {
            return StringTable.Cache[2357] ?? StringTable.DecodeAndCache(2357, 94708, 39);
        }

        public static string GetString2358()
        {
            return StringTable.Cache[2358] ?? StringTable.DecodeAndCache(2358, 94747, 122);
        }

        public static string GetString2359()
        {
            return StringTable.Cache[2359] ?? StringTable.DecodeAndCache(2359, 94869, 29);
        }

        public static string GetString2360()
        {
            return StringTable.Cache[2360] ?? StringTable.DecodeAndCache(2360, 94898, 4);
        }

        public static string GetString2361()
        {
            return StringTable.Cache[2361] ?? StringTable.DecodeAndCache(2361, 94902, 2);
        }

        public static string GetString2362()
        {
            return StringTable.Cache[2362] ?? StringTable.DecodeAndCache(2362, 94904, 3);
        }

        public static string GetString2363()
        {
            return StringTable.Cache[2363] ?? StringTable.DecodeAndCache(2363, 94907, 22);
        }

        public static string GetString2364()
        {
            return StringTable.Cache[2364] ?? StringTable.DecodeAndCache(2364, 94929, 94);
        }

        public static string GetString2365()
        {
            return StringTable.Cache[2365] ?? StringTable.DecodeAndCache(2365, 95023, 32);
        }

        public static string GetString2366()
        {
            return StringTable.Cache[2366] ?? StringTable.DecodeAndCache(2366, 95055, 24);
        }

        public static string GetString2367()
        {
            return StringTable.Cache[2367] ?? StringTable.DecodeAndCache(2367, 95079, 45);
        }

        public static string GetString2368()
        {
            return StringTable.Cache[2368] ?? StringTable.DecodeAndCache(2368, 95124, 103);
        }

        public static string GetString2369()
        {
            return StringTable.Cache[2369] ?? StringTable.DecodeAndCache(2369, 95227, 36);
        }

        public static string GetString2370()
        {
            return StringTable.Cache[2370] ?? StringTable.DecodeAndCache(2370, 95263, 10);
        }

        public static string GetString2371()
        {
            return StringTable.Cache[2371] ?? StringTable.DecodeAndCache(2371, 95273, 39);
        }

        public static string GetString2372()
        {
            return StringTable.Cache[2372] ?? StringTable.DecodeAndCache(2372, 95312, 60);
        }

        public static string GetString2373()
        {
            return StringTable.Cache[2373] ?? StringTable.DecodeAndCache(2373, 95372, 36);
        }

        public static string GetString2374()
        {
            return StringTable.Cache[2374] ?? StringTable.DecodeAndCache(2374, 95408, 50);
        }

        public static string GetString2375()
        {
            return StringTable.Cache[2375] ?? StringTable.DecodeAndCache(2375, 95458, 76);
        }

        public static string GetString2376()
        {
            return StringTable.Cache[2376] ?? StringTable.DecodeAndCache(2376, 95534, 23);
        }

        public static string GetString2377()
        {
            return StringTable.Cache[2377] ?? StringTable.DecodeAndCache(2377, 95557, 39);
        }

        public static string GetString2378()
        {
            return StringTable.Cache[2378] ?? StringTable.DecodeAndCache(2378, 95596, 15);
        }

        public static string GetString2379()
        {
            return StringTable.Cache[2379] ?? StringTable.DecodeAndCache(2379, 95611, 18);
        }

        public static string GetString2380()
        {
            return StringTable.Cache[2380] ?? StringTable.DecodeAndCache(2380, 95629, 23);
        }

        public static string GetString2381()
        {
            return StringTable.Cache[2381] ?? StringTable.DecodeAndCache(2381, 95652, 16);
        }

        public static string GetString2382()
        {
            return StringTable.Cache[2382] ?? StringTable.DecodeAndCache(2382, 95668, 10);
        }

        public static string GetString2383()
        {
            return StringTable.Cache[2383] ?? StringTable.DecodeAndCache(2383, 95678, 44);
        }

        public static string GetString2384()
        {
            // Ids 2384 to 2391 all have lengths between 3 and 9. Starts run 95722, 95725, 95731,
            // 95739, 95748, 95754, 95759, 95767, and each step equals the previous length.
            return StringTable.Cache[2384] ?? StringTable.DecodeAndCache(2384, 95722, 3);
        }

        public static string GetString2385()
        {
            return StringTable.Cache[2385] ?? StringTable.DecodeAndCache(2385, 95725, 6);
        }

        public static string GetString2386()
        {
            return StringTable.Cache[2386] ?? StringTable.DecodeAndCache(2386, 95731, 8);
        }

        public static string GetString2387()
        {
            return StringTable.Cache[2387] ?? StringTable.DecodeAndCache(2387, 95739, 9);
        }

        public static string GetString2388()
        {
            return StringTable.Cache[2388] ?? StringTable.DecodeAndCache(2388, 95748, 6);
        }

        public static string GetString2389()
        {
            return StringTable.Cache[2389] ?? StringTable.DecodeAndCache(2389, 95754, 5);
        }

        public static string GetString2390()
        {
            return StringTable.Cache[2390] ?? StringTable.DecodeAndCache(2390, 95759, 8);
        }

        public static string GetString2391()
        {
            return StringTable.Cache[2391] ?? StringTable.DecodeAndCache(2391, 95767, 6);
        }

        public static string GetString2392()
        {
            return StringTable.Cache[2392] ?? StringTable.DecodeAndCache(2392, 95773, 88);
        }

        public static string GetString2393()
        {
            return StringTable.Cache[2393] ?? StringTable.DecodeAndCache(2393, 95861, 35);
        }

        public static string GetString2394()
        {
            return StringTable.Cache[2394] ?? StringTable.DecodeAndCache(2394, 95896, 10);
        }

        public static string GetString2395()
        {
            return StringTable.Cache[2395] ?? StringTable.DecodeAndCache(2395, 95906, 9);
        }

        public static string GetString2396()
        {
            return StringTable.Cache[2396] ?? StringTable.DecodeAndCache(2396, 95915, 21);
        }

        public static string GetString2397()
        {
            return StringTable.Cache[2397] ?? StringTable.DecodeAndCache(2397, 95936, 15);
        }

        public static string GetString2398()
        {
            return StringTable.Cache[2398] ?? StringTable.DecodeAndCache(2398, 95951, 26);
        }

        public static string GetString2399()
        {
            return StringTable.Cache[2399] ?? StringTable.DecodeAndCache(2399, 95977, 11);
        }

        public static string GetString2400()
        {
            return StringTable.Cache[2400] ?? StringTable.DecodeAndCache(2400, 95988, 12);
        }

        public static string GetString2401()
        {
            // 96000 + 3 = 96003. A round start position has no special meaning here; it is just
            // the running total of the lengths before it.
            return StringTable.Cache[2401] ?? StringTable.DecodeAndCache(2401, 96000, 3);
        }

        public static string GetString2402()
        {
            return StringTable.Cache[2402] ?? StringTable.DecodeAndCache(2402, 96003, 14);
        }

        public static string GetString2403()
        {
            return StringTable.Cache[2403] ?? StringTable.DecodeAndCache(2403, 96017, 9);
        }

        public static string GetString2404()
        {
            return StringTable.Cache[2404] ?? StringTable.DecodeAndCache(2404, 96026, 22);
        }

        public static string GetString2405()
        {
            return StringTable.Cache[2405] ?? StringTable.DecodeAndCache(2405, 96048, 8);
        }

        public static string GetString2406()
        {
            return StringTable.Cache[2406] ?? StringTable.DecodeAndCache(2406, 96056, 5);
        }

        public static string GetString2407()
        {
            return StringTable.Cache[2407] ?? StringTable.DecodeAndCache(2407, 96061, 6);
        }

        public static string GetString2408()
        {
            return StringTable.Cache[2408] ?? StringTable.DecodeAndCache(2408, 96067, 10);
        }

        public static string GetString2409()
        {
            return StringTable.Cache[2409] ?? StringTable.DecodeAndCache(2409, 96077, 2);
        }

        public static string GetString2410()
        {
            return StringTable.Cache[2410] ?? StringTable.DecodeAndCache(2410, 96079, 6);
        }

        public static string GetString2411()
        {
            return StringTable.Cache[2411] ?? StringTable.DecodeAndCache(2411, 96085, 20);
        }

        public static string GetString2412()
        {
            return StringTable.Cache[2412] ?? StringTable.DecodeAndCache(2412, 96105, 9);
        }

        public static string GetString2413()
        {
            return StringTable.Cache[2413] ?? StringTable.DecodeAndCache(2413, 96114, 11);
        }

        public static string GetString2414()
        {
            return StringTable.Cache[2414] ?? StringTable.DecodeAndCache(2414, 96125, 8);
        }

        public static string GetString2415()
        {
            return StringTable.Cache[2415] ?? StringTable.DecodeAndCache(2415, 96133, 61);
        }

        public static string GetString2416()
        {
            return StringTable.Cache[2416] ?? StringTable.DecodeAndCache(2416, 96194, 68);
        }

        public static string GetString2417()
        {
            return StringTable.Cache[2417] ?? StringTable.DecodeAndCache(2417, 96262, 15);
        }

        public static string GetString2418()
        {
            return StringTable.Cache[2418] ?? StringTable.DecodeAndCache(2418, 96277, 5);
        }

        public static string GetString2419()
        {
            return StringTable.Cache[2419] ?? StringTable.DecodeAndCache(2419, 96282, 9);
        }

        public static string GetString2420()
        {
            return StringTable.Cache[2420] ?? StringTable.DecodeAndCache(2420, 96291, 118);
        }

        public static string GetString2421()
        {
            return StringTable.Cache[2421] ?? StringTable.DecodeAndCache(2421, 96409, 10);
        }

        public static string GetString2422()
        {
            return StringTable.Cache[2422] ?? StringTable.DecodeAndCache(2422, 96419, 47);
        }

        public static string GetString2423()
        {
            return StringTable.Cache[2423] ?? StringTable.DecodeAndCache(2423, 96466, 1);
        }

        public static string GetString2424()
        {
            return StringTable.Cache[2424] ?? StringTable.DecodeAndCache(2424, 96467, 36);
        }

        public static string GetString2425()
        {
            return StringTable.Cache[2425] ?? StringTable.DecodeAndCache(2425, 96503, 1);
        }

        public static string GetString2426()
        {
            return StringTable.Cache[2426] ?? StringTable.DecodeAndCache(2426, 96504, 40);
        }

        public static string GetString2427()
        {
            return StringTable.Cache[2427] ?? StringTable.DecodeAndCache(2427, 96544, 42);
        }

        public static string GetString2428()
        {
            return StringTable.Cache[2428] ?? StringTable.DecodeAndCache(2428, 96586, 59);
        }

        public static string GetString2429()
        {
            return StringTable.Cache[2429] ?? StringTable.DecodeAndCache(2429, 96645, 11);
        }

        public static string GetString2430()
        {
            return StringTable.Cache[2430] ?? StringTable.DecodeAndCache(2430, 96656, 1);
        }

        public static string GetString2431()
        {
            return StringTable.Cache[2431] ?? StringTable.DecodeAndCache(2431, 96657, 61);
        }

        public static string GetString2432()
        {
            return StringTable.Cache[2432] ?? StringTable.DecodeAndCache(2432, 96718, 13);
        }

        public static string GetString2433()
        {
            return StringTable.Cache[2433] ?? StringTable.DecodeAndCache(2433, 96731, 93);
        }

        public static string GetString2434()
        {
            return StringTable.Cache[2434] ?? StringTable.DecodeAndCache(2434, 96824, 30);
        }

        public static string GetString2435()
        {
            return StringTable.Cache[2435] ?? StringTable.DecodeAndCache(2435, 96854, 21);
        }

        public static string GetString2436()
        {
            return StringTable.Cache[2436] ?? StringTable.DecodeAndCache(2436, 96875, 45);
        }

        public static string GetString2437()
        {
            return StringTable.Cache[2437] ?? StringTable.DecodeAndCache(2437, 96920, 102);
        }

        public static string GetString2438()
        {
            return StringTable.Cache[2438] ?? StringTable.DecodeAndCache(2438, 97022, 41);
        }

        public static string GetString2439()
        {
            return StringTable.Cache[2439] ?? StringTable.DecodeAndCache(2439, 97063, 104);
        }

        public static string GetString2440()
        {
            return StringTable.Cache[2440] ?? StringTable.DecodeAndCache(2440, 97167, 19);
        }

        public static string GetString2441()
        {
            return StringTable.Cache[2441] ?? StringTable.DecodeAndCache(2441, 97186, 24);
        }

        public static string GetString2442()
        {
            return StringTable.Cache[2442] ?? StringTable.DecodeAndCache(2442, 97210, 22);
        }

        public static string GetString2443()
        {
            return StringTable.Cache[2443] ?? StringTable.DecodeAndCache(2443, 97232, 52);
        }

        public static string GetString2444()
        {
            return StringTable.Cache[2444] ?? StringTable.DecodeAndCache(2444, 97284, 26);
        }

        public static string GetString2445()
        {
            return StringTable.Cache[2445] ?? StringTable.DecodeAndCache(2445, 97310, 51);
        }

        public static string GetString2446()
        {
            return StringTable.Cache[2446] ?? StringTable.DecodeAndCache(2446, 97361, 35);
        }

        public static string GetString2447()
        {
            return StringTable.Cache[2447] ?? StringTable.DecodeAndCache(2447, 97396, 95);
        }

        public static string GetString2448()
        {
            return StringTable.Cache[2448] ?? StringTable.DecodeAndCache(2448, 97491, 49);
        }

        public static string GetString2449()
        {
            return StringTable.Cache[2449] ?? StringTable.DecodeAndCache(2449, 97540, 66);
        }

        public static string GetString2450()
        {
            return StringTable.Cache[2450] ?? StringTable.DecodeAndCache(2450, 97606, 11);
        }

        public static string GetString2451()
        {
            return StringTable.Cache[2451] ?? StringTable.DecodeAndCache(2451, 97617, 8);
        }

        public static string GetString2452()
        {
            return StringTable.Cache[2452] ?? StringTable.DecodeAndCache(2452, 97625, 82);
        }

        public static string GetString2453()
        {
            return StringTable.Cache[2453] ?? StringTable.DecodeAndCache(2453, 97707, 74);
        }

        public static string GetString2454()
        {
            return StringTable.Cache[2454] ?? StringTable.DecodeAndCache(2454, 97781, 1);
        }

        public static string GetString2455()
        {
            return StringTable.Cache[2455] ?? StringTable.DecodeAndCache(2455, 97782, 4);
        }

        public static string GetString2456()
        {
            return StringTable.Cache[2456] ?? StringTable.DecodeAndCache(2456, 97786, 127);
        }

        public static string GetString2457()
        {
            return StringTable.Cache[2457] ?? StringTable.DecodeAndCache(2457, 97913, 16);
        }

        public static string GetString2458()
        {
            return StringTable.Cache[2458] ?? StringTable.DecodeAndCache(2458, 97929, 59);
        }

        public static string GetString2459()
        {
            return StringTable.Cache[2459] ?? StringTable.DecodeAndCache(2459, 97988, 101);
        }

        public static string GetString2460()
        {
            return StringTable.Cache[2460] ?? StringTable.DecodeAndCache(2460, 98089, 8);
        }

        public static string GetString2461()
        {
            return StringTable.Cache[2461] ?? StringTable.DecodeAndCache(2461, 98097, 83);
        }

        public static string GetString2462()
        {
            return StringTable.Cache[2462] ?? StringTable.DecodeAndCache(2462, 98180, 80);
        }

        public static string GetString2463()
        {
            return StringTable.Cache[2463] ?? StringTable.DecodeAndCache(2463, 98260, 92);
        }

        public static string GetString2464()
        {
            return StringTable.Cache[2464] ?? StringTable.DecodeAndCache(2464, 98352, 65);
        }

        public static string GetString2465()
        {
            return StringTable.Cache[2465] ?? StringTable.DecodeAndCache(2465, 98417, 42);
        }

        public static string GetString2466()
        {
            return StringTable.Cache[2466] ?? StringTable.DecodeAndCache(2466, 98459, 39);
        }

        public static string GetString2467()
        {
            return StringTable.Cache[2467] ?? StringTable.DecodeAndCache(2467, 98498, 76);
        }

        public static string GetString2468()
        {
            return StringTable.Cache[2468] ?? StringTable.DecodeAndCache(2468, 98574, 66);
        }

        public static string GetString2469()
        {
            return StringTable.Cache[2469] ?? StringTable.DecodeAndCache(2469, 98640, 76);
        }

        public static string GetString2470()
        {
            return StringTable.Cache[2470] ?? StringTable.DecodeAndCache(2470, 98716, 75);
        }

        public static string GetString2471()
        {
            return StringTable.Cache[2471] ?? StringTable.DecodeAndCache(2471, 98791, 7);
        }

        public static string GetString2472()
        {
            return StringTable.Cache[2472] ?? StringTable.DecodeAndCache(2472, 98798, 64);
        }

        public static string GetString2473()
        {
            return StringTable.Cache[2473] ?? StringTable.DecodeAndCache(2473, 98862, 99);
        }

        public static string GetString2474()
        {
            return StringTable.Cache[2474] ?? StringTable.DecodeAndCache(2474, 98961, 77);
        }

        public static string GetString2475()
        {
            return StringTable.Cache[2475] ?? StringTable.DecodeAndCache(2475, 99038, 90);
        }

        public static string GetString2476()
        {
            return StringTable.Cache[2476] ?? StringTable.DecodeAndCache(2476, 99128, 114);
        }

        public static string GetString2477()
        {
            return StringTable.Cache[2477] ?? StringTable.DecodeAndCache(2477, 99242, 94);
        }

        public static string GetString2478()
        {
            return StringTable.Cache[2478] ?? StringTable.DecodeAndCache(2478, 99336, 30);
        }

        public static string GetString2479()
        {
            return StringTable.Cache[2479] ?? StringTable.DecodeAndCache(2479, 99366, 12);
        }

        public static string GetString2480()
        {
            return StringTable.Cache[2480] ?? StringTable.DecodeAndCache(2480, 99378, 9);
        }

        public static string GetString2481()
        {
            return StringTable.Cache[2481] ?? StringTable.DecodeAndCache(2481, 99387, 59);
        }

        public static string GetString2482()
        {
            return StringTable.Cache[2482] ?? StringTable.DecodeAndCache(2482, 99446, 15);
        }

        public static string GetString2483()
        {
            return StringTable.Cache[2483] ?? StringTable.DecodeAndCache(2483, 99461, 8);
        }

        public static string GetString2484()
        {
            return StringTable.Cache[2484] ?? StringTable.DecodeAndCache(2484, 99469, 9);
        }

        public static string GetString2485()
        {
            return StringTable.Cache[2485] ?? StringTable.DecodeAndCache(2485, 99478, 98);
        }

        public static string GetString2486()
        {
            return StringTable.Cache[2486] ?? StringTable.DecodeAndCache(2486, 99576, 6);
        }

        public static string GetString2487()
        {
            return StringTable.Cache[2487] ?? StringTable.DecodeAndCache(2487, 99582, 86);
        }

        public static string GetString2488()
        {
            return StringTable.Cache[2488] ?? StringTable.DecodeAndCache(2488, 99668, 102);
        }

        public static string GetString2489()
        {
            return StringTable.Cache[2489] ?? StringTable.DecodeAndCache(2489, 99770, 4);
        }

        public static string GetString2490()
        {
            return StringTable.Cache[2490] ?? StringTable.DecodeAndCache(2490, 99774, 92);
        }

        public static string GetString2491()
        {
            return StringTable.Cache[2491] ?? StringTable.DecodeAndCache(2491, 99866, 27);
        }

        public static string GetString2492()
        {
            return StringTable.Cache[2492] ?? StringTable.DecodeAndCache(2492, 99893, 23);
        }

        public static string GetString2493()
        {
            return StringTable.Cache[2493] ?? StringTable.DecodeAndCache(2493, 99916, 25);
        }

        public static string GetString2494()
        {
            return StringTable.Cache[2494] ?? StringTable.DecodeAndCache(2494, 99941, 21);
        }

        public static string GetString2495()
        {
            return StringTable.Cache[2495] ?? StringTable.DecodeAndCache(2495, 99962, 13);
        }

        public static string GetString2496()
        {
            return StringTable.Cache[2496] ?? StringTable.DecodeAndCache(2496, 99975, 93);
        }

        public static string GetString2497()
        {
            // From here on, starts are above 100000. They are still ordinary int literals, far
            // below int.MaxValue, so the running total cannot overflow in this range.
            return StringTable.Cache[2497] ?? StringTable.DecodeAndCache(2497, 100068, 86);
        }

        public static string GetString2498()
        {
            return StringTable.Cache[2498] ?? StringTable.DecodeAndCache(2498, 100154, 16);
        }

        public static string GetString2499()
        {
            return StringTable.Cache[2499] ?? StringTable.DecodeAndCache(2499, 100170, 97);
        }

        public static string GetString2500()
        {
            return StringTable.Cache[2500] ?? StringTable.DecodeAndCache(2500, 100267, 96);
        }

        public static string GetString2501()
        {
            return StringTable.Cache[2501] ?? StringTable.DecodeAndCache(2501, 100363, 7);
        }

        public static string GetString2502()
        {
            return StringTable.Cache[2502] ?? StringTable.DecodeAndCache(2502, 100370, 16);
        }

        public static string GetString2503()
        {
            return StringTable.Cache[2503] ?? StringTable.DecodeAndCache(2503, 100386, 93);
        }

        public static string GetString2504()
        {
            return StringTable.Cache[2504] ?? StringTable.DecodeAndCache(2504, 100479, 111);
        }

        public static string GetString2505()
        {
            return StringTable.Cache[2505] ?? StringTable.DecodeAndCache(2505, 100590, 115);
        }

        public static string GetString2506()
        {
            return StringTable.Cache[2506] ?? StringTable.DecodeAndCache(2506, 100705, 4);
        }

        public static string GetString2507()
        {
            return StringTable.Cache[2507] ?? StringTable.DecodeAndCache(2507, 100709, 12);
        }

        public static string GetString2508()
        {
            return StringTable.Cache[2508] ?? StringTable.DecodeAndCache(2508, 100721, 7);
        }

        public static string GetString2509()
        {
            return StringTable.Cache[2509] ?? StringTable.DecodeAndCache(2509, 100728, 11);
        }

        public static string GetString2510()
        {
            return StringTable.Cache[2510] ?? StringTable.DecodeAndCache(2510, 100739, 8);
        }

        public static string GetString2511()
        {
            return StringTable.Cache[2511] ?? StringTable.DecodeAndCache(2511, 100747, 7);
        }

        public static string GetString2512()
        {
            return StringTable.Cache[2512] ?? StringTable.DecodeAndCache(2512, 100754, 138);
        }

        public static string GetString2513()
        {
            return StringTable.Cache[2513] ?? StringTable.DecodeAndCache(2513, 100892, 7);
        }

        public static string GetString2514()
        {
            return StringTable.Cache[2514] ?? StringTable.DecodeAndCache(2514, 100899, 126);
        }

        public static string GetString2515()
        {
            return StringTable.Cache[2515] ?? StringTable.DecodeAndCache(2515, 101025, 30);
        }

        public static string GetString2516()
        {
            return StringTable.Cache[2516] ?? StringTable.DecodeAndCache(2516, 101055, 113);
        }

        public static string GetString2517()
        {
            return StringTable.Cache[2517] ?? StringTable.DecodeAndCache(2517, 101168, 131);
        }

        public static string GetString2518()
        {
            // Ids 2518 to 2521 each have length 21. Their starts therefore step by exactly 21:
            // 101299, 101320, 101341, 101362. Each still has its own slot and is decoded
            // separately.
            return StringTable.Cache[2518] ?? StringTable.DecodeAndCache(2518, 101299, 21);
        }

        public static string GetString2519()
        {
            return StringTable.Cache[2519] ?? StringTable.DecodeAndCache(2519, 101320, 21);
        }

        public static string GetString2520()
        {
            return StringTable.Cache[2520] ?? StringTable.DecodeAndCache(2520, 101341, 21);
        }

        public static string GetString2521()
        {
            return StringTable.Cache[2521] ?? StringTable.DecodeAndCache(2521, 101362, 21);
        }

        public static string GetString2522()
        {
            // Lengths 1, 3 and 2 in a row: 101383 + 1 = 101384, + 3 = 101387, + 2 = 101389. This
            // is where id 2525 begins.
            return StringTable.Cache[2522] ?? StringTable.DecodeAndCache(2522, 101383, 1);
        }

        public static string GetString2523()
        {
            return StringTable.Cache[2523] ?? StringTable.DecodeAndCache(2523, 101384, 3);
        }

        public static string GetString2524()
        {
            return StringTable.Cache[2524] ?? StringTable.DecodeAndCache(2524, 101387, 2);
        }

        public static string GetString2525()
        {
            return StringTable.Cache[2525] ?? StringTable.DecodeAndCache(2525, 101389, 37);
        }

        public static string GetString2526()
        {
            return StringTable.Cache[2526] ?? StringTable.DecodeAndCache(2526, 101426, 3);
        }

        public static string GetString2527()
        {
            return StringTable.Cache[2527] ?? StringTable.DecodeAndCache(2527, 101429, 7);
        }

        public static string GetString2528()
        {
            // 101436 + 117 = 101553, the start for id 2529. The next step is 101553 + 84 = 101637,
            // the start for id 2530.
            return StringTable.Cache[2528] ?? StringTable.DecodeAndCache(2528, 101436, 117);
        }

        public static string GetString2529()
        {
            return StringTable.Cache[2529] ?? StringTable.DecodeAndCache(2529, 101553, 84);
        }

        public static string GetString2530()
        {
            return StringTable.Cache[2530] ?? StringTable.DecodeAndCache(2530, 101637, 11);
        }

        public static string GetString2531()
        {
            // This is the last entry in this file. 101648 + 89 = 101737, so the packed store must
            // reach at least that position for this entry to decode. An id 2532 added after it
            // would start at 101737. Cache must also have a slot for id 2531, or the lookup fails
            // before any decoding happens.
            return StringTable.Cache[2531] ?? StringTable.DecodeAndCache(2531, 101648, 89);
        }
    }
}
