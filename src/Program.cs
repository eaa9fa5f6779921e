// Start of the tool and the pictures handed back in memory

using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MarsIspHex2Bmp
{
	public unsafe partial class Program
	{
		/// <summary>
		/// Name of the output BMP file, taken from the command line.
		/// </summary>
		static string OutBmpFileName;

		/// <summary>
		/// Command line: Isp2Bmp InputHexBinFile <OutputBmpFile> </PX> </PY>
		/// </summary>
		/// <param name="args"></param>
		static void Main(string[] args)
		{
			SmartIspDllEntry(args);
		}

		/// <summary>
		/// Output the BMP files and copy them into Outbmp, one BmpBuf a picture.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="TotalPicNum"></param>
		/// <returns></returns>
		static BmpOutStruct OutputBmpStruct( ushort x , ushort y , ushort TotalPicNum )
		{
			InitBmpOutStruct();
			if ( !OutputBmpFile( OutBmpFileName, x, y, TotalPicNum ) )
				return Outbmp;

			Outbmp.pic = (BmpBuf**)Marshal.AllocHGlobal( TotalPicNum * sizeof(BmpBuf*) );
			for (ushort c=1;c<=TotalPicNum;c++)
			{
				string fname = (TotalPicNum > 1) ? OutBmpFileName.Insert(OutBmpFileName.LastIndexOf('.'), c.ToString()) : OutBmpFileName;
				byte[] bytes = File.ReadAllBytes(fname);
				BmpBuf* buf = (BmpBuf*)Marshal.AllocHGlobal( sizeof(BmpBuf) );
				buf->len = (uint)bytes.Length;
				buf->ptr = (byte*)Marshal.AllocHGlobal( bytes.Length );
				Marshal.Copy( bytes, 0, (IntPtr)buf->ptr, bytes.Length );
				Outbmp.pic[c-1] = buf;
			}
			Outbmp.totalPicNum = (byte)TotalPicNum;
			return Outbmp;
		}
	}
}
