using System;
using System.Numerics;
using System.Text.RegularExpressions;

namespace WelroVo.Licensing {
	internal class Alpha
	{
		// Base32 encoding and decoding with a substitution cypher that provides
		// basic ciphering and keeps confusing characters from appearing.
		private static readonly Char[] Chars = new Char[]
			{ 'Y', '5', 'Q', 'A', 'X', 'D', '6', '0', 'M', 'V', 'N', 'J', 'P', '7', 
			  'F', '9', 'G', 'H', '4', 'B', 'U', 'C', '8', 'E', 'K', '3', 'R', 'L', 
			  '2', 'T', 'W', '1' };

		// Array indexed by character giving conversion back to a byte.
		private static readonly Byte[] Bytes = new Byte[256];

		// We "seed" the characters with fixed swaps so that people can't copy
		// code and change just a character or two and generate new "valid" keys.
		static Alpha ()
		{
			// The swaps run in the static constructor, before Bytes is filled, so encoding and
			// decoding share one permuted alphabet; i = 0 is skipped (both indices 0), and i = 1
			// swaps slots 13 and 9.
			for (int i = 0; i < 7; i++) {
				int i1 = (i * 13) % 32;
				int i2 = (i * 9) % 29;
				if (i1 == i2)
					continue;
				char c = Chars[i2];
				Chars[i2] = Chars[i1];
				Chars[i1] = c;
			}

			for (byte b = 0; b < Chars.Length; b++) {
				// Bytes is indexed by character code, so any character outside the alphabet
				// decodes as 0, the same as Chars[0].
				Bytes[Chars[b]] = b;
			}
		}

		// Converts the integer to a 20 character key, 5 bits per character
		public static string ToAlpha (BigInteger x)
		{
			// Work with a copy of the integer and update its state as we parse through
			BigInteger y = new BigInteger(x.ToByteArray());

			string v = "";
			int digit = 0;

			while (digit < 20) {
				byte[] bytes = y.ToByteArray();

				// If there is a byte to take from
				if (bytes.Length != 0) {
					// ToByteArray is little-endian, so bytes[0] holds the lowest bits. Only 100
					// bits are kept, and higher bits are dropped.
					v += Chars[bytes[0] & 0x1f].ToString();     // Take the lowest five bits
				} else {
					v += Chars[0].ToString();
				}

				// Move the number 5 to the right
				y = y >> 5;

				// Hyphens go after digits 3, 7, 11 and 15, giving 24 characters.
				if (digit % 4 == 3 && digit != 19)      // Hyphens to make it 4-4-4-4-4
					v += "-";

				digit++;
			}
			return v;
		}

		// Converts a key back to the integer
		public static BigInteger FromAlpha (string x)
		{

			// Sanitize to make it easier to work with users
			string s;
			string temp;
			BigInteger y;
			temp = x.ToUpper();
			s = Regex.Replace(temp, "-", "");

			y = new BigInteger();
			// Loop over the string we have been passed (work in reverse)
			for (int i = 19; i >= 0; i--) {
				// Shift left by 5 bits and add the value of the character
				y = (y << 5) + Bytes[s[i]];
			}
			return y;
		}

	}
}
