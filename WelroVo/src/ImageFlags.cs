/*
 * Image bit flags, one per bit up to 0x80, plus an AllBits mask of 0xFFFF.
 */
using System;

[Flags]
enum ImageFlags
{
    None = 0,
    Bit1 = 1,
    Bit2 = 2,
    Bit4 = 4,
    Bit8 = 8,
    Bit16 = 0x10,
    Bit32 = 0x20,
    Bit64 = 0x40,
    Bit128 = 0x80,
    AllBits = 0xFFFF
}
