/*
 * Builds a 64-entry JPEG quantization table, either read from a stream or scaled from a base
 * table. When Pq is 0 each value is one byte; otherwise each is two bytes, high byte first.
 */
using System.IO;

namespace WelroVo.InternalCodecs.JPEG {
internal class QuantizationTable {
	public QuantizationTable(Stream input,byte p) {
		Pq=p;
		Q=Utils.NewUshort(80);
		bool Using8Bits=(p==0);

		if (Using8Bits) {
			byte[] data=Utils.NewByte(64);
			input.Read(data,0,64);
			for (int i=0; i<64; i++) Q[i]=data[i];
		} else {
			byte[] data=Utils.NewByte(128);
			input.Read(data,0,128);
			for (int i=0; i<64; i++) Q[i]=(ushort)((data[i*2]<<8)+data[i*2+1]);
		}
	}

	public QuantizationTable(int[] basic,int scaling,byte p) {
		Pq=p;
		Q=Utils.NewUshort(64);
		bool Using8Bits=(p==0);

		ushort max;
		if (Using8Bits) max=255; else max=65535;

		for (int j=0; j<64; j++) {
			// Rounds the percentage scaling to the nearest integer, then clamps the result to 1
			// through the precision maximum; for example, 16 at scaling 50 gives (800+50)/100 = 8.
			Q[j]=(ushort)((basic[j]*scaling+50)/100);
			if (Q[j]>max) {Q[j]=max; continue;}
			if (Q[j]<1) {Q[j]=1; continue;}
		}
	}

	public byte Pq;
	public ushort[] Q;
}
}
