/*
 * Defines four named unsigned 32-bit constants, A through D, as an enum.
 */
using System;

namespace MD5
{
    internal enum MD5InitializerConstant : UInt32
    {
        A = 0x67452301,
        B = 0xefcdab89,
        C = 0x98badcfe,
        D = 0x10325476,
    }
}
