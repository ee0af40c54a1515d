/*
 * Exposes 165 parameterless static string accessors, uY through wC, on the partial class ym. Each
 * accessor reads exl at its own index, 2180 up to 2344 in declaration order, and returns that
 * element when it is not null. Only a null element leads to a call to exm, and that result is
 * returned instead. Each exm call passes the same index plus two integers. The second integer of
 * every call equals the second plus the third of the call before it, so together the calls cover
 * 87188 to 92360 with no gap and no overlap.
 */
namespace wc
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    
    
    internal partial class ym
    {
        
        /// <summary>
        /// First accessor of the run: index 2180 serves both as the exl subscript and as exm's
        /// first argument, and the two must stay equal. Its 87188 plus 6 gives 87194, the second
        /// argument of uy.
        /// </summary>
        public static string uY()
        {
            return exl[2180] ?? exm(2180, 87188, 6);
        }
        
        /// <summary>
        /// Names that differ only in case, like uY and uy, are separate methods in C#, so a caller
        /// that gets the case wrong reaches a different index.
        /// </summary>
        public static string uy()
        {
            return exl[2181] ?? exm(2181, 87194, 48);
        }
        
        /// <summary>
        /// Chain check: uy's 87194 plus 48 is 87242, which uZ passes. Editing any one third
        /// argument means shifting every later second argument by the same amount.
        /// </summary>
        public static string uZ()
        {
            return exl[2182] ?? exm(2182, 87242, 32);
        }
        
        public static string uz()
        {
            return exl[2183] ?? exm(2183, 87274, 33);
        }
        
        /// <summary>
        /// VA takes 87307, the sum of uz's 87274 and 33. Its 55 carries the chain on to 87362 in
        /// Va.
        /// </summary>
        public static string VA()
        {
            return exl[2184] ?? exm(2184, 87307, 55);
        }
        
        public static string Va()
        {
            return exl[2185] ?? exm(2185, 87362, 29);
        }
        
        /// <summary>
        /// Whether a second call to VB skips exm depends on exl[2186] being non-null by then,
        /// because nothing in this method writes to exl.
        /// </summary>
        public static string VB()
        {
            return exl[2186] ?? exm(2186, 87391, 26);
        }
        
        public static string Vb()
        {
            return exl[2187] ?? exm(2187, 87417, 41);
        }
        
        /// <summary>
        /// VC starts at 87458, which is Vb's 87417 plus 41, and with its own 59 it hands 87517 to
        /// Vc.
        /// </summary>
        public static string VC()
        {
            return exl[2188] ?? exm(2188, 87458, 59);
        }
        
        public static string Vc()
        {
            return exl[2189] ?? exm(2189, 87517, 46);
        }
        
        /// <summary>
        /// VD and VP both pass 6 as the third argument. Equal third arguments do not collide
        /// because their second arguments, 87563 and 88482, differ.
        /// </summary>
        public static string VD()
        {
            return exl[2190] ?? exm(2190, 87563, 6);
        }
        
        public static string Vd()
        {
            return exl[2191] ?? exm(2191, 87569, 23);
        }
        
        public static string VE()
        {
            return exl[2192] ?? exm(2192, 87592, 41);
        }
        
        /// <summary>
        /// Ve at index 2193 starts where VE ended, at 87592 plus 41, which is 87633. Adding its own
        /// 28 gives 87661 for VF.
        /// </summary>
        public static string Ve()
        {
            return exl[2193] ?? exm(2193, 87633, 28);
        }
        
        public static string VF()
        {
            return exl[2194] ?? exm(2194, 87661, 8);
        }
        
        public static string Vf()
        {
            return exl[2195] ?? exm(2195, 87669, 7);
        }
        
        /// <summary>
        /// VF, Vf and VG carry small third arguments, 8, 7 and 9, so their second arguments 87661,
        /// 87669 and 87676 sit close together.
        /// </summary>
        public static string VG()
        {
            return exl[2196] ?? exm(2196, 87676, 9);
        }
        
        public static string Vg()
        {
            return exl[2197] ?? exm(2197, 87685, 12);
        }
        
        public static string VH()
        {
            return exl[2198] ?? exm(2198, 87697, 42);
        }
        
        public static string Vh()
        {
            return exl[2199] ?? exm(2199, 87739, 48);
        }
        
        public static string VI()
        {
            return exl[2200] ?? exm(2200, 87787, 22);
        }
        
        /// <summary>
        /// Vi passes 75, moving the chain from 87809 to 87884, the value that VJ receives.
        /// </summary>
        public static string Vi()
        {
            return exl[2201] ?? exm(2201, 87809, 75);
        }
        
        /// <summary>
        /// VJ at index 2202 uses 89; 87884 plus 89 is 87973, the second argument of Vj.
        /// </summary>
        public static string VJ()
        {
            return exl[2202] ?? exm(2202, 87884, 89);
        }
        
        public static string Vj()
        {
            return exl[2203] ?? exm(2203, 87973, 71);
        }
        
        public static string VK()
        {
            return exl[2204] ?? exm(2204, 88044, 38);
        }
        
        public static string Vk()
        {
            return exl[2205] ?? exm(2205, 88082, 42);
        }
        
        public static string VL()
        {
            return exl[2206] ?? exm(2206, 88124, 38);
        }
        
        /// <summary>
        /// Vl carries the largest third argument in this run, 122, so VM's second argument jumps
        /// from 88162 to 88284.
        /// </summary>
        public static string Vl()
        {
            return exl[2207] ?? exm(2207, 88162, 122);
        }
        
        public static string VM()
        {
            return exl[2208] ?? exm(2208, 88284, 39);
        }
        
        public static string Vm()
        {
            return exl[2209] ?? exm(2209, 88323, 42);
        }
        
        /// <summary>
        /// VN at index 2210 takes 88365, which is Vm's 88323 plus 42, and passes 20 so that Vn
        /// starts at 88385.
        /// </summary>
        public static string VN()
        {
            return exl[2210] ?? exm(2210, 88365, 20);
        }
        
        public static string Vn()
        {
            return exl[2211] ?? exm(2211, 88385, 31);
        }
        
        public static string VO()
        {
            return exl[2212] ?? exm(2212, 88416, 31);
        }
        
        public static string Vo()
        {
            return exl[2213] ?? exm(2213, 88447, 35);
        }
        
        /// <summary>
        /// VP's 6 after Vo's 35 steps the chain from 88447 to 88482, then to 88488.
        /// </summary>
        public static string VP()
        {
            return exl[2214] ?? exm(2214, 88482, 6);
        }
        
        public static string Vp()
        {
            return exl[2215] ?? exm(2215, 88488, 14);
        }
        
        public static string VQ()
        {
            return exl[2216] ?? exm(2216, 88502, 12);
        }
        
        public static string Vq()
        {
            return exl[2217] ?? exm(2217, 88514, 9);
        }
        
        /// <summary>
        /// VR starts at 88523, Vq's 88514 plus 9, and its 36 leads to Vr's 88559.
        /// </summary>
        public static string VR()
        {
            return exl[2218] ?? exm(2218, 88523, 36);
        }
        
        public static string Vr()
        {
            return exl[2219] ?? exm(2219, 88559, 25);
        }
        
        public static string VS()
        {
            return exl[2220] ?? exm(2220, 88584, 13);
        }
        
        public static string Vs()
        {
            return exl[2221] ?? exm(2221, 88597, 15);
        }
        
        /// <summary>
        /// VT's 96 is the third largest here, and 88612 plus 96 gives 88708, Vt's second argument.
        /// </summary>
        public static string VT()
        {
            return exl[2222] ?? exm(2222, 88612, 96);
        }
        
        public static string Vt()
        {
            return exl[2223] ?? exm(2223, 88708, 31);
        }
        
        public static string VU()
        {
            return exl[2224] ?? exm(2224, 88739, 46);
        }
        
        public static string Vu()
        {
            return exl[2225] ?? exm(2225, 88785, 23);
        }
        
        public static string VV()
        {
            return exl[2226] ?? exm(2226, 88808, 39);
        }
        
        /// <summary>
        /// Vv at index 2227 passes 5, so VW begins at 88852, just after Vv's 88847.
        /// </summary>
        public static string Vv()
        {
            return exl[2227] ?? exm(2227, 88847, 5);
        }
        
        public static string VW()
        {
            return exl[2228] ?? exm(2228, 88852, 6);
        }
        
        /// <summary>
        /// Vw starts at 88858, which is VW's 88852 plus 6, and 25 more gives 88883 for VX.
        /// </summary>
        public static string Vw()
        {
            return exl[2229] ?? exm(2229, 88858, 25);
        }
        
        public static string VX()
        {
            return exl[2230] ?? exm(2230, 88883, 26);
        }
        
        public static string Vx()
        {
            return exl[2231] ?? exm(2231, 88909, 10);
        }
        
        public static string VY()
        {
            return exl[2232] ?? exm(2232, 88919, 15);
        }
        
        /// <summary>
        /// Vy passes 95, so from 88934 the chain reaches 89029, where VZ begins.
        /// </summary>
        public static string Vy()
        {
            return exl[2233] ?? exm(2233, 88934, 95);
        }
        
        public static string VZ()
        {
            return exl[2234] ?? exm(2234, 89029, 18);
        }
        
        public static string Vz()
        {
            return exl[2235] ?? exm(2235, 89047, 73);
        }
        
        /// <summary>
        /// vA opens the names that start with a lowercase v, at index 2236. Its third argument is
        /// 4, so va starts at 89124.
        /// </summary>
        public static string vA()
        {
            return exl[2236] ?? exm(2236, 89120, 4);
        }
        
        public static string va()
        {
            return exl[2237] ?? exm(2237, 89124, 44);
        }
        
        public static string vB()
        {
            return exl[2238] ?? exm(2238, 89168, 9);
        }
        
        public static string vb()
        {
            return exl[2239] ?? exm(2239, 89177, 14);
        }
        
        /// <summary>
        /// vC at index 2240 takes 89191, vb's 89177 plus 14, and passes 13, giving 89204 for vc.
        /// </summary>
        public static string vC()
        {
            return exl[2240] ?? exm(2240, 89191, 13);
        }
        
        public static string vc()
        {
            return exl[2241] ?? exm(2241, 89204, 6);
        }
        
        public static string vD()
        {
            return exl[2242] ?? exm(2242, 89210, 7);
        }
        
        public static string vd()
        {
            return exl[2243] ?? exm(2243, 89217, 13);
        }
        
        public static string vE()
        {
            return exl[2244] ?? exm(2244, 89230, 9);
        }
        
        public static string ve()
        {
            return exl[2245] ?? exm(2245, 89239, 7);
        }
        
        public static string vF()
        {
            return exl[2246] ?? exm(2246, 89246, 40);
        }
        
        public static string vf()
        {
            return exl[2247] ?? exm(2247, 89286, 27);
        }
        
        /// <summary>
        /// vG uses 84 after vf's 27: 89286 plus 27 is 89313, and 89313 plus 84 is 89397 for vg.
        /// </summary>
        public static string vG()
        {
            return exl[2248] ?? exm(2248, 89313, 84);
        }
        
        public static string vg()
        {
            return exl[2249] ?? exm(2249, 89397, 13);
        }
        
        public static string vH()
        {
            return exl[2250] ?? exm(2250, 89410, 10);
        }
        
        /// <summary>
        /// vh's 69 lifts the chain from 89420 to 89489, which is vI's second argument.
        /// </summary>
        public static string vh()
        {
            return exl[2251] ?? exm(2251, 89420, 69);
        }
        
        public static string vI()
        {
            return exl[2252] ?? exm(2252, 89489, 44);
        }
        
        public static string vi()
        {
            return exl[2253] ?? exm(2253, 89533, 7);
        }
        
        public static string vJ()
        {
            return exl[2254] ?? exm(2254, 89540, 34);
        }
        
        public static string vj()
        {
            return exl[2255] ?? exm(2255, 89574, 20);
        }
        
        /// <summary>
        /// vK at index 2256 begins at 89594, vj's 89574 plus 20, and with 35 hands 89629 to vk.
        /// </summary>
        public static string vK()
        {
            return exl[2256] ?? exm(2256, 89594, 35);
        }
        
        public static string vk()
        {
            return exl[2257] ?? exm(2257, 89629, 34);
        }
        
        public static string vL()
        {
            return exl[2258] ?? exm(2258, 89663, 35);
        }
        
        public static string vl()
        {
            return exl[2259] ?? exm(2259, 89698, 9);
        }
        
        public static string vM()
        {
            return exl[2260] ?? exm(2260, 89707, 38);
        }
        
        /// <summary>
        /// vm starts at 89745, vM's 89707 plus 38, and passes 9, so vN begins at 89754.
        /// </summary>
        public static string vm()
        {
            return exl[2261] ?? exm(2261, 89745, 9);
        }
        
        public static string vN()
        {
            return exl[2262] ?? exm(2262, 89754, 7);
        }
        
        public static string vn()
        {
            return exl[2263] ?? exm(2263, 89761, 6);
        }
        
        public static string vO()
        {
            return exl[2264] ?? exm(2264, 89767, 10);
        }
        
        public static string vo()
        {
            return exl[2265] ?? exm(2265, 89777, 8);
        }
        
        /// <summary>
        /// vP at index 2266 passes 5: from 89785 the chain moves to 89790 in vp.
        /// </summary>
        public static string vP()
        {
            return exl[2266] ?? exm(2266, 89785, 5);
        }
        
        public static string vp()
        {
            return exl[2267] ?? exm(2267, 89790, 24);
        }
        
        public static string vQ()
        {
            return exl[2268] ?? exm(2268, 89814, 38);
        }
        
        public static string vq()
        {
            return exl[2269] ?? exm(2269, 89852, 33);
        }
        
        public static string vR()
        {
            return exl[2270] ?? exm(2270, 89885, 39);
        }
        
        /// <summary>
        /// vr takes 89924, vR's 89885 plus 39, and with 10 leads to 89934 in vS.
        /// </summary>
        public static string vr()
        {
            return exl[2271] ?? exm(2271, 89924, 10);
        }
        
        public static string vS()
        {
            return exl[2272] ?? exm(2272, 89934, 9);
        }
        
        public static string vs()
        {
            return exl[2273] ?? exm(2273, 89943, 5);
        }
        
        public static string vT()
        {
            return exl[2274] ?? exm(2274, 89948, 21);
        }
        
        public static string vt()
        {
            return exl[2275] ?? exm(2275, 89969, 22);
        }
        
        /// <summary>
        /// vU begins at 89991, which is vt's 89969 plus 22, and its 40 reaches 90031 for vu.
        /// </summary>
        public static string vU()
        {
            return exl[2276] ?? exm(2276, 89991, 40);
        }
        
        public static string vu()
        {
            return exl[2277] ?? exm(2277, 90031, 14);
        }
        
        public static string vV()
        {
            return exl[2278] ?? exm(2278, 90045, 39);
        }
        
        public static string vv()
        {
            return exl[2279] ?? exm(2279, 90084, 56);
        }
        
        /// <summary>
        /// vW's 63 follows vv's 56: 90084 plus 56 is 90140, and 90140 plus 63 is 90203.
        /// </summary>
        public static string vW()
        {
            return exl[2280] ?? exm(2280, 90140, 63);
        }
        
        public static string vw()
        {
            return exl[2281] ?? exm(2281, 90203, 4);
        }
        
        public static string vX()
        {
            return exl[2282] ?? exm(2282, 90207, 31);
        }
        
        public static string vx()
        {
            return exl[2283] ?? exm(2283, 90238, 6);
        }
        
        /// <summary>
        /// vY at index 2284 starts at 90244, vx's 90238 plus 6, and passes 36 toward vy's 90280.
        /// </summary>
        public static string vY()
        {
            return exl[2284] ?? exm(2284, 90244, 36);
        }
        
        public static string vy()
        {
            return exl[2285] ?? exm(2285, 90280, 33);
        }
        
        public static string vZ()
        {
            return exl[2286] ?? exm(2286, 90313, 13);
        }
        
        /// <summary>
        /// vz at index 2287 passes 5, and so do WA and Wa after it, so the chain steps evenly
        /// through 90326, 90331, 90336 and 90341.
        /// </summary>
        public static string vz()
        {
            return exl[2287] ?? exm(2287, 90326, 5);
        }
        
        /// <summary>
        /// WA opens the names that start with an uppercase W, at index 2288, with the chain
        /// continuing unbroken from vz.
        /// </summary>
        public static string WA()
        {
            return exl[2288] ?? exm(2288, 90331, 5);
        }
        
        public static string Wa()
        {
            return exl[2289] ?? exm(2289, 90336, 5);
        }
        
        public static string WB()
        {
            return exl[2290] ?? exm(2290, 90341, 10);
        }
        
        public static string Wb()
        {
            return exl[2291] ?? exm(2291, 90351, 23);
        }
        
        /// <summary>
        /// WC at index 2292 takes 90374, Wb's 90351 plus 23, and its 56 gives 90430 for Wc.
        /// </summary>
        public static string WC()
        {
            return exl[2292] ?? exm(2292, 90374, 56);
        }
        
        public static string Wc()
        {
            return exl[2293] ?? exm(2293, 90430, 30);
        }
        
        public static string WD()
        {
            return exl[2294] ?? exm(2294, 90460, 57);
        }
        
        public static string Wd()
        {
            return exl[2295] ?? exm(2295, 90517, 60);
        }
        
        /// <summary>
        /// WE begins at 90577, Wd's 90517 plus 60, and 31 more gives We's 90608.
        /// </summary>
        public static string WE()
        {
            return exl[2296] ?? exm(2296, 90577, 31);
        }
        
        public static string We()
        {
            return exl[2297] ?? exm(2297, 90608, 61);
        }
        
        public static string WF()
        {
            return exl[2298] ?? exm(2298, 90669, 37);
        }
        
        public static string Wf()
        {
            return exl[2299] ?? exm(2299, 90706, 26);
        }
        
        /// <summary>
        /// WG starts at 90732, Wf's 90706 plus 26, and passes 57, so Wg starts at 90789.
        /// </summary>
        public static string WG()
        {
            return exl[2300] ?? exm(2300, 90732, 57);
        }
        
        public static string Wg()
        {
            return exl[2301] ?? exm(2301, 90789, 27);
        }
        
        public static string WH()
        {
            return exl[2302] ?? exm(2302, 90816, 57);
        }
        
        public static string Wh()
        {
            return exl[2303] ?? exm(2303, 90873, 23);
        }
        
        /// <summary>
        /// WI at index 2304 takes 90896, Wh's 90873 plus 23, and with 25 leads to 90921.
        /// </summary>
        public static string WI()
        {
            return exl[2304] ?? exm(2304, 90896, 25);
        }
        
        public static string Wi()
        {
            return exl[2305] ?? exm(2305, 90921, 37);
        }
        
        public static string WJ()
        {
            return exl[2306] ?? exm(2306, 90958, 17);
        }
        
        public static string Wj()
        {
            return exl[2307] ?? exm(2307, 90975, 33);
        }
        
        /// <summary>
        /// WK passes 4, the same small value as vA and vw, moving the chain from 91008 to 91012.
        /// </summary>
        public static string WK()
        {
            return exl[2308] ?? exm(2308, 91008, 4);
        }
        
        public static string Wk()
        {
            return exl[2309] ?? exm(2309, 91012, 30);
        }
        
        public static string WL()
        {
            return exl[2310] ?? exm(2310, 91042, 63);
        }
        
        /// <summary>
        /// Wl passes 106, second only to Vl's 122, and 91105 plus 106 gives 91211 for WM.
        /// </summary>
        public static string Wl()
        {
            return exl[2311] ?? exm(2311, 91105, 106);
        }
        
        public static string WM()
        {
            return exl[2312] ?? exm(2312, 91211, 51);
        }
        
        public static string Wm()
        {
            return exl[2313] ?? exm(2313, 91262, 25);
        }
        
        public static string WN()
        {
            return exl[2314] ?? exm(2314, 91287, 40);
        }
        
        public static string Wn()
        {
            return exl[2315] ?? exm(2315, 91327, 31);
        }
        
        /// <summary>
        /// WO at index 2316 begins at 91358, Wn's 91327 plus 31, and its 8 gives 91366.
        /// </summary>
        public static string WO()
        {
            return exl[2316] ?? exm(2316, 91358, 8);
        }
        
        public static string Wo()
        {
            return exl[2317] ?? exm(2317, 91366, 11);
        }
        
        public static string WP()
        {
            return exl[2318] ?? exm(2318, 91377, 7);
        }
        
        public static string Wp()
        {
            return exl[2319] ?? exm(2319, 91384, 11);
        }
        
        /// <summary>
        /// WQ takes 91395, Wp's 91384 plus 11, and 33 more reaches 91428 in Wq.
        /// </summary>
        public static string WQ()
        {
            return exl[2320] ?? exm(2320, 91395, 33);
        }
        
        public static string Wq()
        {
            return exl[2321] ?? exm(2321, 91428, 5);
        }
        
        public static string WR()
        {
            return exl[2322] ?? exm(2322, 91433, 50);
        }
        
        public static string Wr()
        {
            return exl[2323] ?? exm(2323, 91483, 64);
        }
        
        /// <summary>
        /// WS begins at 91547, which is Wr's 91483 plus 64, and passes 36 toward 91583.
        /// </summary>
        public static string WS()
        {
            return exl[2324] ?? exm(2324, 91547, 36);
        }
        
        public static string Ws()
        {
            return exl[2325] ?? exm(2325, 91583, 44);
        }
        
        public static string WT()
        {
            return exl[2326] ?? exm(2326, 91627, 31);
        }
        
        public static string Wt()
        {
            return exl[2327] ?? exm(2327, 91658, 45);
        }
        
        public static string WU()
        {
            return exl[2328] ?? exm(2328, 91703, 30);
        }
        
        public static string Wu()
        {
            return exl[2329] ?? exm(2329, 91733, 44);
        }
        
        public static string WV()
        {
            return exl[2330] ?? exm(2330, 91777, 30);
        }
        
        /// <summary>
        /// Wv has the smallest third argument in the run, 2: it starts at 91807, and WW picks up at
        /// 91809.
        /// </summary>
        public static string Wv()
        {
            return exl[2331] ?? exm(2331, 91807, 2);
        }
        
        public static string WW()
        {
            return exl[2332] ?? exm(2332, 91809, 62);
        }
        
        public static string Ww()
        {
            return exl[2333] ?? exm(2333, 91871, 54);
        }
        
        /// <summary>
        /// WX at index 2334 takes 91925, Ww's 91871 plus 54, and with 42 leads to Wx's 91967.
        /// </summary>
        public static string WX()
        {
            return exl[2334] ?? exm(2334, 91925, 42);
        }
        
        public static string Wx()
        {
            return exl[2335] ?? exm(2335, 91967, 27);
        }
        
        public static string WY()
        {
            return exl[2336] ?? exm(2336, 91994, 56);
        }
        
        public static string Wy()
        {
            return exl[2337] ?? exm(2337, 92050, 48);
        }
        
        /// <summary>
        /// WZ starts at 92098, Wy's 92050 plus 48, and its 50 gives 92148 for Wz.
        /// </summary>
        public static string WZ()
        {
            return exl[2338] ?? exm(2338, 92098, 50);
        }
        
        public static string Wz()
        {
            return exl[2339] ?? exm(2339, 92148, 42);
        }
        
        public static string wA()
        {
            return exl[2340] ?? exm(2340, 92190, 41);
        }
        
        /// <summary>
        /// wa at index 2341 begins at 92231, wA's 92190 plus 41, and passes 17 toward 92248.
        /// </summary>
        public static string wa()
        {
            return exl[2341] ?? exm(2341, 92231, 17);
        }
        
        public static string wB()
        {
            return exl[2342] ?? exm(2342, 92248, 24);
        }
        
        public static string wb()
        {
            return exl[2343] ?? exm(2343, 92272, 43);
        }
        
        /// <summary>
        /// wC, index 2344, closes the run: 92315 plus 45 is 92360. The third arguments of all 165
        /// calls therefore add up to 92360 minus 87188, which is 5172.
        /// </summary>
        public static string wC()
        {
            return exl[2344] ?? exm(2344, 92315, 45);
        }
    }
}
