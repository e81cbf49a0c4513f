/*
 * Encodes a stream of binary decisions into bytes written to OutputStream, keeping a 16-bit-scale
 * interval and a code register. Each encode call shrinks the interval by the context's g, chooses
 * a sub-interval by whether the bit equals context.f, and updates the context. Renormalize then
 * doubles both registers until interval reaches 32768, and ByteOut emits a byte whenever counter
 * runs out. Flush must come last to push the remaining code bits.
 */
using System.IO;

internal class RangeEncoder
{
	private uint interval;
	private uint code;
	private byte buffer;
	private ushort counter;
	private bool firstByte;
	public Stream OutputStream;

	public RangeEncoder(Stream stream)
	{
		this.OutputStream = stream;
		this.Reset();
	}

	public void Reset()
	{
		this.interval = 32768U;
		this.code = 0U;
		// Counter counts the code bits left before the next byte leaves; a held byte of 255 gives
		// one extra bit.
		this.counter = ((this.buffer == 255) ? ((ushort)13) : ((ushort)12));
		this.firstByte = true;
	}

	public void EncodeBit(BitContext context, bool bit)
	{
		uint g = context.g;
		bool f = context.f;
		this.interval -= g;
		if (bit != f)
		{
			if (this.interval >= g)
			{
				this.interval = g;
			}
			else
			{
				this.code += g;
			}
			context.f ^= context.b();
			context.c();
		}
		else
		{
			// An interval still at or above 32768 is already normalized, so the call returns
			// without shifting.
			if (this.interval >= 32768U)
			{
				this.code += g;
				return;
			}
			if (this.interval >= g)
			{
				this.code += g;
			}
			else
			{
				this.interval = g;
			}
			context.d();
		}
		this.Renormalize();
	}

	public void EncodeBitAndNormalize(BitContext context, bool bit)
	{
		if (bit ^ context.f)
		{
			this.interval -= context.g;
			if (this.interval >= context.g)
			{
				this.interval = context.g;
			}
			else
			{
				this.code += context.g;
			}
			if (context.b())
			{
				context.f = !context.f;
			}
			context.c();
			this.Renormalize();
			return;
		}
		this.interval -= context.g;
		// Bit 15 set is the same test as interval >= 32768 here.
		if ((this.interval & 32768U) != 0U)
		{
			this.code += context.g;
			return;
		}
		if (this.interval >= context.g)
		{
			this.code += context.g;
		}
		else
		{
			this.interval = context.g;
		}
		context.d();
		this.Renormalize();
	}

	private void Renormalize()
	{
		do
		{
			this.interval = this.interval << 1;
			this.code = this.code << 1;
			this.counter -= 1;
			if (this.counter == 0)
			{
				this.ByteOut();
			}
		}
		while (this.interval < 32768U);
	}

	private void ByteOut()
	{
		// A carry is never added into a 255 byte; the following byte then takes only 7 bits from
		// code, bits 20 upward.
		bool stuffed = this.buffer == 255;
		if (!stuffed && this.code >= 134217728U)
		{
			this.buffer += 1;
			if (this.buffer == 255)
			{
				stuffed = true;
				this.code &= 134217727U;
			}
		}
		if (!this.firstByte)
		{
			this.OutputStream.WriteByte(this.buffer);
		}
		// The first call has no earlier byte to write, so its buffer is dropped.
		this.firstByte = false;
		if (stuffed)
		{
			this.buffer = (byte)(this.code >> 20);
			this.code &= 1048575U;
			this.counter = 7;
			return;
		}
		this.buffer = (byte)(this.code >> 19);
		this.code &= 524287U;
		this.counter = 8;
	}

	public void Flush()
	{
		uint num = this.code + this.interval;
		this.code |= 65535U;
		if (this.code >= num)
		{
			this.code -= 32768U;
		}
		this.code = this.code << (int)this.counter;
		this.ByteOut();
		this.code = this.code << (int)this.counter;
		this.ByteOut();
		if (this.buffer != 255)
		{
			this.OutputStream.WriteByte(this.buffer);
		}
	}

	public void EncodeBits(BitContext context, uint value, int bitCount)
	{
		// For value 5 and bitCount 3, num goes 4, 2, 1, encoding 1, 0, 1 from the most significant
		// bit.
		uint num = 1U << (bitCount & 31);
		for (int i = 0; i < bitCount; i++)
		{
			num = num >> 1;
			this.EncodeBit(context, (value & num) != 0U);
		}
	}
}
