// A tool to convert Mars ISP data Hex/Bin file to BMP image file

using System;
using System.IO;

internal struct BitMapFileHeader 
{
	public  byte bfType1;
	public  byte bfType2;
	public  uint bfSize;
	public  ushort bfReserved1;
	public  ushort bfReserved2;
	public  uint bfOffBits;		
};
internal struct BitMapInfoHeader 
{
	public  uint biSize;
	public  uint biWidth;
	public  int biHeight;
	public  ushort biPlanes;
	public  ushort biBitCount;
	public  uint biCompression;
	public  uint biSizeImage;
	public  uint biXpelsPerMeter;
	public  uint biYpelsPerMeter;
	public  uint biClrUsed;
	public  uint biClrImportant;
};
/// <summary>
/// One contiguous section: start address and byte count. Sections lie back to back in RecData, in
/// list order.
/// </summary>
internal struct RecordListStruct 
{
	public uint RecStarAddr;
	public uint RecSize;
};
internal struct RecordStruct 
{
	/// <summary>
	/// While parsing hex this is the section count, with the open section at RecIndx-1.
	/// ShrinkBinData uses it as the open index and raises it to a count only at the end.
	/// </summary>
	public ushort RecIndx;
	public RecordListStruct[] RecList;
	public uint RecStarAddrTmp;
	public uint LastRecAddr;
	public uint RecDataPtr;
	public byte[] RecData;
};					

public unsafe struct BmpBuf
{
	public uint len;
	public byte * ptr;
};

public unsafe struct BmpOutStruct
{
	public byte totalPicNum;
	public BmpBuf ** pic;
};

namespace MarsIspHex2Bmp
{
	/// <summary>
	///	Converts ISP Hex/Bin data into BMP pictures.
	/// </summary>
	public partial class Program
	{
		private static RecordStruct HexInData;
		public static BmpOutStruct Outbmp;
		/// <summary>
		/// 1-based input line counter, used in error messages.
		/// </summary>
		static int line = 0;
		static string[] HexCode = new string[16] {"0","1","2","3","4","5","6","7","8","9","A","B","C","D","E","F"};
		static string[] DecCode = new string[10] {"0","1","2","3","4","5","6","7","8","9"};
		static byte codeChecksum = 0;
	
		/// <summary>
		///	Adjust the Top and Bottom Boarders.
		///	1: Visible Boarder.
		///	2: No Boarder.
		/// </summary>
		static ushort boarderInPixel = 1;

		/// <summary>
		/// Version information, updated everytime after modification
		/// Format: X.Y(yyyy-mm_dd)
		/// X: Major Version       - For new Flash Chip series support
		/// Y: Minor Version       - For new added functionality support, i.e, recover area improved
		/// :                      - configurable functionality. i.e panel size configurable
		/// (yyyy-mm-dd): Date     - Any other updates i.e, bug fixing, Redesign
		/// (For minor updates like parameter adjusting, not necessary to update it.)
		/// </summary>
		static string Version = "2.4 (2010-Oct-25)";

		/// <summary>
		/// True for 32 bit (extended linear) addressing, false for segment addressing.
		/// </summary>
		static bool RecType32bit = true;

		/// <summary>
		/// Decode Hex string to unsigned int 32.
		/// </summary>
		/// <param name="hexStr"></param>
		/// <returns></returns>
		private static uint HexStrToUint32(string hexStr)
		{
			int j;
			uint i;
			uint resultValue = 0;
			
			for (j=0;j<hexStr.Length;j++)
			{
				i = 0;
				foreach(string code in HexCode) 
				{
					// Characters outside 0-9 and A-F fall through with i == 16, so input must be
					// uppercased first. The rightmost character has weight 1, and an empty string
					// yields 0.
					if (code==hexStr.Substring(hexStr.Length-1-j,1)) break;
					i++;
				}
				resultValue += (i<<(4*j));
			}
			return resultValue;
		}
		
		/// <summary>
		/// Decode Decimal string to int 32.
		/// </summary>
		/// <param name="DecStr"></param>
		/// <returns></returns>
		private static uint DecStrToUint32(string DecStr)
		{
			int j;
			uint i, resultValue = 0;
			uint factor = 1;
			
			for (j=0;j<DecStr.Length;j++) {
				i = 0;
				foreach(string code in DecCode) {
					// A non-digit ends the loop with i == 10; an empty string yields 0.
					if (code==DecStr.Substring(DecStr.Length-1-j,1)) break;
					i++;
				}
				resultValue += i*factor;
				factor *= 10;
			}
			return resultValue;
		}

		/// <summary>
		/// Check that all bytes of a record line add up to zero.
		/// </summary>
		/// <param name="inputLine"></param>
		/// <returns></returns>
		private static bool IsCheckSumCorrect(string inputLine)
		{
			int j;
			int len = inputLine.Length;
			byte sum = 0;

			// Starts at 1 to skip the colon and adds every byte pair, including the trailing
			// checksum. A line of even length makes the last Substring throw, which the caller
			// reports as a parser exception.
			for (j=1;j<len;j+=2)
				sum += (byte)HexStrToUint32(inputLine.Substring(j,2));

			return (sum==0);
		}

		/// <summary>
		/// Intel Hex File Format: \n
		///   Length: 2 bytes \n
		///   LoadOffSet: 4 bytes\n
		///   Record Type: 2 bytes\n
		///   Record:\n
		///   Type 00:  Data Record nn Bytes\n
		///   TYPE 01:  End of File Record\n
		///   TYPE 02:  Extended Segment Address Record (0000:HHHH, HHHH=11:4),LoaffOffset=0000H\n
		///   TYPE 03:  Start Segment Address Record, Real Mode Code Segment Address:IP\n
		///   TYPE 04:  Extended linear Address Record ( HHHH:0000, HHHH=31:16 ), LoadOffset=0000H\n
		///   TYPE 05:  Start Linear Address Record, HHHHHHHH is the Value Loaded into EIP register\n
		///   if AA+HH+LL+NN+DD1+DD2+...DDn=00, the record is correct.\n
		///   Mars ISP code use modified Intel Hex Format as LoadOffset is 7 bytes for Type 04, HHHHHHHH:0000000\n
		///   For BIN file, input bin file is post processed in the program to mimic the intel format, the start address\n
		///   is calculated to be FFFF00H - filesize(+128).
		/// </summary>
		/// <param name="inputLine"></param>
		/// <returns></returns>

		/// The formate is like this:
		///									  
		///	:Length, LoadOffSet, RecordType, Code
		///  LL   4--7  8-9  10--15
		///  
		///  :  length  address   type  data    checksum
		///  
		///	  :10	2210	00	  0821C2000022D01FF	  1A						
		/// data  length == number * 2 == int data / 2
		/// 
		/// Code END sample
		/// 
		/// :040000060002A000F8	 >  256   [1]
		///	:00000001FF		    >  1     [2]
		/// 

		/// <summary>
		/// Init HexRecData
		/// </summary>
		static void InitHexRecData() 
		{
			// Resets all parse state so a repeated call starts fresh. At most 100 sections and 8
			// MiB of data fit.
			HexInData.RecIndx = 0;
			HexInData.RecList = new RecordListStruct[100];
			HexInData.RecStarAddrTmp = 0;
			HexInData.LastRecAddr = 0;
			HexInData.RecDataPtr = 0;
			HexInData.RecData = new byte[ 8*1024*1024 ] ;
			codeChecksum = 0;
			line = 0;
			RecType32bit = true;
		}

		/// <summary>
		/// Shrink Binary Data. \n
		/// Shrinking binary data (no record address and checksum).\n
		/// Inputbin File is manipulared to mimic intel hex format\n
		/// i.e. start address and parsing length.
		/// </summary>
		/// <param name="InBin"></param>
		/// <param name="InBinLen"></param>
		static void ShrinkBinData( byte[] InBin, int InBinLen )
		{																
			// Copies the image into RecData and drops every run of 128 or more 0xFF bytes,
			// splitting sections around each dropped run; shorter runs are kept. RecList[RecIndx]
			// must already hold the start address, with RecSize zero.
			int k = 0;
			uint m = 0;

			uint max_count =128;
			bool recovery_en = false;

			// Decide Recoevry Counter
			max_count = 128;
      
			while ( k<InBinLen ) 
			{
				// inputBin == 0xff == blank
				HexInData.RecData[ HexInData.RecDataPtr ] = InBin[k];
				HexInData.RecList[HexInData.RecIndx].RecSize++;
      
				if ( HexInData.RecData[HexInData.RecDataPtr] == 0xff) 
				{
					m++;				
					if  ( m>=max_count )
					{
						recovery_en = true;
					}
				}
				else
				{
					if ( recovery_en == true )
					{
							// RecSize already counts the current byte, so equality means the run
							// began at the section start; the section then simply starts at this
							// byte. Otherwise the run and this byte are cut from the current
							// section and a new section opens here. RecStarAddr + RecSize - 1 is
							// this byte's address. Example: a section at 0x80000 holding 200 bytes
							// of 0xFF and then data now starts at 0x800C8.
							if ( HexInData.RecList[HexInData.RecIndx].RecSize == m+1) 
								HexInData.RecList[HexInData.RecIndx].RecStarAddr = (HexInData.RecList[HexInData.RecIndx].RecStarAddr + HexInData.RecList[HexInData.RecIndx].RecSize-1);
							else
							{
								HexInData.RecList[HexInData.RecIndx+1].RecStarAddr = (HexInData.RecList[HexInData.RecIndx].RecStarAddr + HexInData.RecList[HexInData.RecIndx].RecSize-1);
								HexInData.RecList[HexInData.RecIndx].RecSize -= (m+1);
								HexInData.RecIndx++;
							}

						HexInData.RecList[HexInData.RecIndx].RecSize = 1;
						// Rewinds over the dropped run, so this byte is stored where the run
						// began.
						HexInData.RecDataPtr -= m;
						HexInData.RecData[ HexInData.RecDataPtr ] = InBin[k];   

						recovery_en = false;						
					}
					m = 0;
				}

				k ++;
				HexInData.RecDataPtr++;
			}

			// A trailing 0xFF run of any length, even below 128, is trimmed.
			if ( m!=0 )
			{
				HexInData.RecList[HexInData.RecIndx].RecSize -= m;
				HexInData.RecDataPtr -= m;
			}
			// Closes the last open section so RecIndx becomes a section count, as the hex parser
			// leaves it.
			HexInData.RecIndx++;
		}

		/// <summary>
		/// Parsing Intel Hex data.
		/// </summary>
		/// <param name="inputLine"></param>
		/// <returns></returns>
		static byte ParseHexRec(string inputLine) 
		{
			// error return value
			// 0:    success
			// 0xff: too short line
			// 0xfe: Check Sum error
			// 0xfd: non :xx or XX: format
			// 0xf0: record Type error

			uint RecLen,RecLoadOffset,i,k;
			uint shrinkRec;

			// Populating RecList and RecData.
								
			if (inputLine.Length >= (int)HexFileFormat.MIN_TOTAL_LEN) {		// inputLine >= 11

				// ChkSum checking
				if ( IsCheckSumCorrect( inputLine ) )
				{
					if ( inputLine.Substring((int)HexFileFormat.RECORDMARK_ADDR,(int)HexFileFormat.RECORDMARK_LEN) == ":" )
					{
						//decode record length, convert unit to byte, *2
						RecLen         = HexStrToUint32( inputLine.Substring((int)HexFileFormat.RECLEN_ADDR, (int)HexFileFormat.RECLEN_LEN*2 ));

						//decode record load offset
						RecLoadOffset  = HexStrToUint32( inputLine.Substring((int)HexFileFormat.LOADOFFSET_ADDR, (int)HexFileFormat.LOADOFFSET_LEN*2 ));						

						switch ( inputLine.Substring((int)HexFileFormat.RECTYP_ADDR,(int)HexFileFormat.RECTYP_LEN*2))
						{
							// Use only these 3 cases... data, end of file, ext address (high 16 bits)
							case "00"://data...

								// Gap between this record's address and the end of the previous
								// data record. A backward jump wraps the unsigned subtraction to a
								// huge value, so it always opens a new section.
								shrinkRec = HexInData.RecStarAddrTmp+RecLoadOffset-HexInData.LastRecAddr;

								if (RecType32bit) 
									k = 128;
								else 
									k = 16;

								// A gap of at least 128 bytes (linear) or 16 bytes (segment)
								// starts a new section. Smaller gaps are filled with 0xFF so the
								// section stays contiguous. Example: the previous record ended at
								// 0x2210 and this one starts at 0x2220, a gap of 16. That opens a
								// new section in segment mode but adds sixteen 0xFF bytes in
								// linear mode.
								if ( (shrinkRec >=k) || ((HexInData.RecStarAddrTmp+RecLoadOffset==0) && (HexInData.LastRecAddr==0)) || (HexInData.RecIndx==0) ) 
								{
									HexInData.RecIndx ++;
									HexInData.RecList[HexInData.RecIndx-1].RecStarAddr = HexInData.RecStarAddrTmp + RecLoadOffset;
									shrinkRec = 0;
								}

								for ( ; shrinkRec>0 ; shrinkRec-- ) 
								{
									HexInData.RecList[HexInData.RecIndx-1].RecSize ++;
									HexInData.RecData[ HexInData.RecDataPtr ] = 0xff;								
									// Padding bytes count toward the running checksum, so the
									// end-of-file byte balances everything actually stored in
									// RecData.
									codeChecksum +=HexInData.RecData[ HexInData.RecDataPtr ];
									HexInData.RecDataPtr ++;
								}

								HexInData.RecList[HexInData.RecIndx-1].RecSize += RecLen;

								for ( i=0 ; i<RecLen ; i++ ) 
								{              	
									HexInData.RecData[ HexInData.RecDataPtr ]= (byte)(HexStrToUint32( inputLine.Substring( (int)HexFileFormat.RECDATA_START_ADDR + (int)i*2, (int)HexFileFormat.RECDATA_LEN*2) ));
									codeChecksum +=HexInData.RecData[ HexInData.RecDataPtr ];
									HexInData.RecDataPtr ++;
								}

								// Next line offset
								HexInData.LastRecAddr =  HexInData.RecStarAddrTmp + RecLoadOffset + RecLen;

								break;
							case "01"://end of file
								
								// Two's complement of the running sum, so all stored bytes plus
								// this one add up to zero modulo 256. This is why the summary
								// reports RecDataPtr-1 as the data size. No such byte is appended
								// unless an 01 record is seen.
								HexInData.RecData[ HexInData.RecDataPtr ] = (byte)(0x100 - codeChecksum);
								HexInData.RecDataPtr ++;

								Console.WriteLine("Parsing finished !" );
								Console.WriteLine("=================Input Hexfile Summary =================");
								Console.WriteLine("Total Data Size:  {0,8:X}H",HexInData.RecDataPtr-1);
								Console.WriteLine("Record Section :  {0,8:X}H",HexInData.RecIndx);

								for ( uint ui=0; ui<HexInData.RecIndx ; ui++) 
									Console.WriteLine("{0,2}: StartAddr: {1,8:X}H    Size: {2,8:X}H",ui,HexInData.RecList[ui].RecStarAddr,HexInData.RecList[ui].RecSize);
								
								Console.WriteLine("=================Input Hexfile Summary =================");

								break;

							case "02":
								// highest address nnnn below 1M, normally address bit A20==0
								RecType32bit = false;							
								// Extended segment address
								HexInData.RecStarAddrTmp = HexStrToUint32( inputLine.Substring( (int)HexFileFormat.EXT_SEGMENT_ADDR, (int)HexFileFormat.EXT_SEGMENT_ADDR_LEN*2 ) + "0");
								break;
							case "03"://start segment address
								break;
							case "04":
								// ULBA - Upper Linear Base Address: high address nnnn0000 beyond 1M, normally address bit A20 or above is 1
								RecType32bit = true;
								// The ULBA digits are joined with this record's load offset
								// digits, so a nonzero offset on a type 04 line fills the low 16
								// bits. Example: "0010" with offset "0000" gives 0x00100000.
								HexInData.RecStarAddrTmp = HexStrToUint32( inputLine.Substring( (int)HexFileFormat.EXT_LINEAR_ADDR_ULBA, (int)HexFileFormat.EXT_LINEAR_ADDR_ULBA_LEN*2 ) + inputLine.Substring( (int)HexFileFormat.LOADOFFSET_ADDR, (int)HexFileFormat.LOADOFFSET_LEN*2) );
								break;
							case "05"://start linear address

								// not used value, so skip..., EIP register
								break;
							default:
								return 0xf0;
						}
						return 0;
					}
					return 0xfd;
				}
				return 0xfe;
			}
			return 0xff;		
		}

		/// <summary>
		/// Calculate checksum
		/// </summary>
		/// <param name="inData"></param>
		/// <param name="index"></param>
		/// <returns></returns>
		static byte CalculateChecksum( byte[] inData , uint index)
		{
			// Two's complement of the sum of the first index bytes.
			byte chksum=0;
			for (uint m=0;m<index;m++)
				chksum+=inData[m];
			chksum= (byte)(0x100-chksum);
			return chksum;
		}

		/// <summary>
		/// Output BMP file
		/// </summary>
		/// <param name="Inputfname"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="TotalPicNum"></param>
		/// <returns></returns>
		static bool OutputBmpFile( string Inputfname , ushort x , ushort y , ushort TotalPicNum ) 
		{
			// Writes TotalPicNum top-down 24-bit BMPs of x by y. Each picture holds border rows,
			// one header row and y-(1+2*border) data rows. Every data byte is split into two
			// nibbles, each stored in the high half of one colour byte, so one pixel carries 1.5
			// data bytes.
			uint l,n=0,k=0,j,i,w;
			string fname;
			byte[] data = new byte[x*3/2];
			byte color,status;
			ushort c;
			int comIndx;		
			
			//output bmp file
			
			try 
			{		
				for (c=1;c<=TotalPicNum;c++)
				{
					comIndx = Inputfname.LastIndexOf('.');

					if (TotalPicNum > 1)
					{ 
						// With several pictures the 1-based index goes before the last dot, so
						// "Pic.BMP" becomes "Pic1.BMP". A name without a dot makes Insert throw,
						// and the method returns false.
						fname = Inputfname.Insert(comIndx, c.ToString());
					}
					else
					{
						fname = Inputfname;
					}

					using (BinaryWriter binWriter = new BinaryWriter(File.Create(fname)))
					{
						k = 0;

						BitMapFileHeader BmpHdr;
						BmpHdr.bfType1 = 66;														// 'B'
						BmpHdr.bfType2 = 77;														// 'M'
						// Rows are padded to a multiple of 4 bytes: x=1001 gives 3003, padded to
						// 3004. The file size is 54 header bytes plus the stride times y.
						BmpHdr.bfSize  = 54+(uint)((((x*3)&0x3)==0)?((uint)x*3):(((uint)x*3)+((4-((uint)x*3&0x3u)))))*y;
						BmpHdr.bfReserved1 = 0;
						BmpHdr.bfReserved2 = 0;
						BmpHdr.bfOffBits = 54;
     
						BitMapInfoHeader BmpInfo;
						BmpInfo.biSize = 40;
						BmpInfo.biWidth = x;
						// A negative height makes the bitmap top-down, so the header row is the
						// first image row after the border.
						BmpInfo.biHeight = -y;
						BmpInfo.biPlanes = 1;
						BmpInfo.biBitCount = 24;
						BmpInfo.biCompression = 0;
						BmpInfo.biSizeImage   = (uint)((((x*3)&0x3)==0)?((uint)x*3):(((uint)x*3)+((4-((uint)x*3&0x3u)))))*y; // use *y to get sizeImage
						BmpInfo.biXpelsPerMeter = 0;
						BmpInfo.biYpelsPerMeter = 0;
						BmpInfo.biClrUsed = 0;
						BmpInfo.biClrImportant = 0;

						// Fields are written one at a time in BMP order, little-endian through
						// BinaryWriter: 14 + 40 = 54 bytes, matching bfOffBits.
						binWriter.Write(BmpHdr.bfType1);
						binWriter.Write(BmpHdr.bfType2);
						binWriter.Write(BmpHdr.bfSize);
						binWriter.Write(BmpHdr.bfReserved1);
						binWriter.Write(BmpHdr.bfReserved2);
						binWriter.Write(BmpHdr.bfOffBits);

						binWriter.Write(BmpInfo.biSize);
						binWriter.Write(BmpInfo.biWidth);
						binWriter.Write(BmpInfo.biHeight);
						binWriter.Write(BmpInfo.biPlanes);
						binWriter.Write(BmpInfo.biBitCount);
						binWriter.Write(BmpInfo.biCompression);
						binWriter.Write(BmpInfo.biSizeImage);
						binWriter.Write(BmpInfo.biXpelsPerMeter);
						binWriter.Write(BmpInfo.biYpelsPerMeter);
						binWriter.Write(BmpInfo.biClrUsed);
						binWriter.Write(BmpInfo.biClrImportant);

						if ((((x*3)&0x3)==0))
						{
							w = ((uint)x*3);
						}
						else
						{
							w = ((uint)x*3)+((4-((uint)x*3&0x3u)));
						}
						
						Console.WriteLine("");	
						Console.WriteLine("Writing Contents ...");
						for (i=0;i<w*boarderInPixel;i++) binWriter.Write((byte)0x00);

						// Seven-byte signature chosen by addressing mode, placed at the start of
						// the header row.
						if ( RecType32bit ) 
						{
							data[k++]=0x4D;	// 4D
							data[k++]=0x61;	// 61
							data[k++]=0x72;	// 72

							data[k++]=0x49;	// 49
							data[k++]=0x53;	// 53
							data[k++]=0x50;	// 50

							data[k++]=0x32;	// 32
						}
						else 
						{
							data[k++]=0x43;	// 43
							data[k++]=0x68;	// 68
							data[k++]=0x64;	// 64
							data[k++]=0x49;	// 49
							data[k++]=0x73;	// 73
							data[k++]=0x70;	// 70
							data[k++]=0x32;	// 32
						}

						data[k++]=(byte)( x-boarderInPixel*2 ); 	//    width
						data[k++]=(byte)((x-boarderInPixel*2 ) >> 8);	//  

						data[k++]=(byte)( y-boarderInPixel*2 ); 	//    height
						data[k++]=(byte)((y-boarderInPixel*2 ) >> 8);	//

						data[k++]=(byte)(TotalPicNum);			//  TotalPicNum
						data[k++]=(byte)(c);					//  Index of pic
						data[k++]=(byte)((HexInData.RecIndx)); 		//    Total groups

						for (i=0;i<HexInData.RecIndx;i++) 
						{

							data[k++]=(byte)(HexInData.RecList[i].RecStarAddr) ; 		//    Starting Address
							data[k++]=(byte)(HexInData.RecList[i].RecStarAddr >> 8); 	//  
							data[k++]=(byte)(HexInData.RecList[i].RecStarAddr >> 16); 	//
							data[k++]=(byte)(HexInData.RecList[i].RecStarAddr >> 24);	//

              	            data[k++]=(byte)(HexInData.RecList[i].RecSize) ; 	//    Group data length
							data[k++]=(byte)(HexInData.RecList[i].RecSize >> 8); //  
							data[k++]=(byte)(HexInData.RecList[i].RecSize >> 16); //  
							data[k++]=(byte)(HexInData.RecList[i].RecSize >> 24);	//
						}

						// Two's complement of all header bytes so far, so the header including
						// this byte sums to zero. The header is 14 bytes plus 8 per section plus
						// this byte, and it must fit in (x-2*border)*3/2.
						data[k] = CalculateChecksum(data, k);

						// Zeroes the rest of the header row.
						for (i=k;i<((x-boarderInPixel*2)*3/2);i++)
							data[++k]=0x00;

						status = 0;

						for (i=0;i<(boarderInPixel*3);i++) binWriter.Write((byte)0x00);

						if ( RecType32bit ) 
						{
							for (i=0;i<(x-boarderInPixel*2)*3/2;i++)
							{
								status+=data[i];
								// A low nibble of 0x08 marks linear mode; segment mode uses 0x06
								// and 0x0A.
								binWriter.Write((byte)((data[i] & 0xf0) | 0x08));
								binWriter.Write((byte)((data[i] << 0x04) | 0x08));
							}
						}
						else 
						{
							for (i=0;i<(x-boarderInPixel*2)/2;i++) 
							{
								status+=data[3*i];
								// In segment mode the low nibble alternates per pixel: three bytes
								// with 0x06, then three with 0x0A.
								binWriter.Write((byte)((data[3*i] & 0xf0) | 0x06));
								binWriter.Write((byte)((data[3*i] << 0x04) | 0x06));
								status+=data[3*i+1];
								binWriter.Write((byte)((data[3*i+1] & 0xf0) | 0x06));
								binWriter.Write((byte)((data[3*i+1] << 0x04) | 0x0A));
								status+=data[3*i+2];
								binWriter.Write((byte)((data[3*i+2] & 0xf0) | 0x0A));
								binWriter.Write((byte)((data[3*i+2] << 0x04) | 0x0A));
							}
						}

						for (i=0;i<(boarderInPixel*3);i++) binWriter.Write((byte)0x00);

						// loop to u32NumPad
						for (i=0;i<(uint)(w-x*3);i++)
							binWriter.Write((byte)0x00);

						// calculate the row for picture
						l = n;
        
						// One row is the header and 2*border rows are borders, so this many rows
						// carry data.
						for (j=0;j<(uint)(y-(1+boarderInPixel*2));j++) 
						{
							status = 0;

							for (i=0;i<(boarderInPixel*3);i++) binWriter.Write((byte)0x00);

							color  = 0x06;
							comIndx   = 2;

							// Two data bytes per row are reserved for the picture index and the
							// row checksum.
							for (i=0;i<((x-boarderInPixel*2)*3/2-2);i++) 
							{
								uint ut;
								// Past the end of the data the row is filled with zeros, which are
								// left out of the row checksum.
								if ( l==HexInData.RecDataPtr ) 
								{
									// enter dummy data
				 					ut=0;
								}
								else
								{
									ut = HexInData.RecData[ l ];
									status+=HexInData.RecData[ l ];
									l++;
								}
								if ( RecType32bit ) 
								{
									binWriter.Write((byte)((ut & 0xf0) | 0x08));
									binWriter.Write((byte)((ut << 0x04) | 0x08));
								}
								else 
								{
									binWriter.Write((byte)((ut & 0xf0) | color));
									// The colour switches after every third output byte, i.e. per
									// pixel. The count runs on across the row, including the
									// trailing index and checksum.
									if (comIndx==0) 
									{										
										comIndx = 2; 
										if (color == 0x06) 
											color = 0x0A; 
										else 
											color = 0x06;
									} 
									else 
									{
										comIndx--;
									}
									binWriter.Write((byte)((ut << 0x04) | color));
									if (comIndx==0) 
									{
										comIndx = 2; 
										if (color == 0x06) 
											color = 0x0A; 
										else 
											color = 0x06;
									} 
									else 
									{
										comIndx--;
									}
								}
							}

							if ( RecType32bit ) 
							{
								binWriter.Write((byte)(((byte)c & 0xf0) | 0x08));
								binWriter.Write((byte)(((byte)c << 0x04) | 0x08));
             
								status += (byte)c;
								// Row checksum: the row data, the picture index and this byte sum
								// to zero modulo 256. Only the low byte of c is stored.
								status = (byte)((0x100) - status);
             
								binWriter.Write((byte)((status & 0xf0) | 0x08));
								binWriter.Write((byte)((status << 0x04) | 0x08));
							}
							else 
							{
								binWriter.Write((byte)(((byte)c & 0xf0) | color));
             
								if (comIndx==0) 
								{
									comIndx = 2; 
									if (color == 0x06) 
										color = 0x0A; 
									else 
										color = 0x06;
								} 
								else 
								{
									comIndx--;
								}

								binWriter.Write((byte)(((byte)c << 0x04) | color));
             
								if (comIndx==0) 
								{
									comIndx = 2; 
									if (color == 0x06) 
										color = 0x0A; 
									else 
										color = 0x06;
								} 
								else 
								{
									comIndx--;
								}


								status += (byte)c;
								status = (byte)((0x100) - status);

								binWriter.Write((byte)((status & 0xf0) | color));             
								if (comIndx==0) 
								{
									comIndx = 2; 
									if (color == 0x06) 
										color = 0x0A; 
									else 
										color = 0x06;
								} 
								else 
								{
									comIndx--;
								}
								binWriter.Write((byte)((status << 0x04) | color));
             
								if (comIndx==0) 
								{
									comIndx = 2; 
									if (color == 0x06) 
										color = 0x0A; 
									else 
										color = 0x06;
								} 
								else 
								{
									comIndx--;
								}				             
							}

							for (i=0;i<(boarderInPixel*3);i++) binWriter.Write((byte)0x00);

							// loop to u32NumPad
							for (i=0;i<(uint)(w-x*3);i++)
								binWriter.Write((byte)0x00);
						}

						// Ending stage
						for (i=0;i<w*boarderInPixel;i++) binWriter.Write((byte)0x00);

						// Data position carried on to the next picture
						n = l;
						
						binWriter.Flush();
						binWriter.Close();
					}
					Console.WriteLine("Output File Success!");
					Console.WriteLine("");
					Console.WriteLine("================ Output Bmpfile Summary ================");
					Console.WriteLine("File Name: {0}",fname);
					Console.WriteLine("Width    : {0}",x);
					Console.WriteLine("Height   : {0}",y);
					Console.WriteLine("===================== Finished =========================");
				}
			}
			catch (Exception ) // Mystify all exception
			{
				Console.WriteLine("### Failed to Create Output File ###");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Init Bmp Output Structure
		/// </summary>
		public static void InitBmpOutStruct()
		{				
			Outbmp.totalPicNum = 0;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		public static BmpOutStruct SmartIspDllEntry(string[] args) 
		{
			uint PanelWidth = 1920;
			uint PanelHeight = 1200;
			string fileName = null;
			OutBmpFileName = null;
			
			if (args.Length != 0) // infomation
			{ // -- 1a
				foreach(string arg in args) 
				{ // -- 2a
					// Get PanelWidth, PanelHeight, and FileName
					string tempstr = arg.ToUpper();
					if ( tempstr.StartsWith("/PX") ) 
					{
						// Trim removes '/', 'P' and 'X' from both ends and leaves the digits, so
						// "/PX1920" gives 1920.
						PanelWidth = DecStrToUint32(tempstr.Trim(new char[] {'/','P','X'}));
					}
					else if ( tempstr.StartsWith("/PY")) 
					{
						PanelHeight = DecStrToUint32(tempstr.Trim(new char[] {'/','P','Y'}));
					}
					else if ( fileName == null ){
						// The first non-option argument is the input and the second the output;
						// later ones are ignored.
						fileName = arg;
					}
					else if ( OutBmpFileName == null ){
						OutBmpFileName = arg;
					}
				} 
				if ( OutBmpFileName == null ) OutBmpFileName = Path.ChangeExtension(fileName, ".BMP");
				if ( fileName == null )
				{
					Console.WriteLine("###File Not Found or Cannot Open File### ");
					return Outbmp;
				}
				
				// Processing input file, format checked
				// Processing content and format checking
				if (fileName.ToUpper().EndsWith(".HEX")){
					try 
					{ // -- 1b
						using (StreamReader sr = File.OpenText(fileName))
						{ // -- 2b
							string inputLine = "";
							InitHexRecData();
							Console.WriteLine("Start Parsing ...");

							while (!sr.EndOfStream)	// Checking Content
							{ // -- 3b
								// Uppercased so hex digits a-f decode.
								inputLine = sr.ReadLine().ToUpper();
								line++;
								try 
								{ // -- 4b
									byte i;
									if ((i = ParseHexRec(inputLine)) != 0) 
									{
										Console.WriteLine("### Parse Error No.{0,2:X}h in Line: {1}",i,line);
										return Outbmp;
									}
								}
								catch (Exception ) // Mystify all exception
								{
									Console.WriteLine("###Terminated by Parser Exception in Line:{0} ###",line);
									return Outbmp;
								}
							}
						} // -- 2b
					} // -- 1b
					catch (Exception )  // Mystify all exception
					{
						Console.WriteLine("###File Not Found or Cannot Open File### ");
						return Outbmp;
					}
				} 
				else {
					try 
					{
						using (BinaryReader br = new BinaryReader(File.OpenRead(fileName)))
						{
							// record Initialization
							InitHexRecData();
							HexInData.RecList[HexInData.RecIndx].RecSize = 0;
											
							byte[] InBin = new byte[br.BaseStream.Length];

							// A binary file carries no addresses, so the start address and
							// addressing mode come from the file length alone.
							if (br.BaseStream.Length < 1024*1024)			// 1 Mbyte
							{
								RecType32bit = false;
								HexInData.RecList[HexInData.RecIndx].RecStarAddr = 512*1024;
							}
							else 
							{
								RecType32bit = true;
								if (br.BaseStream.Length == 8*1024*1024)
									HexInData.RecList[HexInData.RecIndx].RecStarAddr = 4*1024*1024;
								else if (br.BaseStream.Length == 4*1024*1024)
									HexInData.RecList[HexInData.RecIndx].RecStarAddr = 8*1024*1024;
								else
									HexInData.RecList[HexInData.RecIndx].RecStarAddr = 10*1024*1024;
							}

							Console.WriteLine("Start Parsing ...");
							InBin = br.ReadBytes((int)br.BaseStream.Length);												
							ShrinkBinData(InBin, (int)br.BaseStream.Length);

							byte binChecksum = 0;
							for ( int i=0;i<HexInData.RecDataPtr; i++)
								binChecksum += HexInData.RecData[i];

							// The same trailing checksum the hex 01 record appends.
							HexInData.RecData[HexInData.RecDataPtr] = (byte)( 0x100 - binChecksum );
							HexInData.RecDataPtr ++;

							Console.WriteLine("Parsing finished !" );
							Console.WriteLine("=================Input Binfile Summary =================");
							Console.WriteLine("Total Data Size:  {0,8:X}H",HexInData.RecDataPtr-1);
							Console.WriteLine("Record Section :  {0,8:X}H",HexInData.RecIndx);

							for ( ushort ui=0; ui<HexInData.RecIndx ; ui++) 
								Console.WriteLine("{0,2}: StartAddr: {1,8:X}H    Size: {2,8:X}H",ui,HexInData.RecList[ui].RecStarAddr,HexInData.RecList[ui].RecSize);

							Console.WriteLine("=================Input Binfile Summary =================");
						}
					}
					catch (Exception ) // Mystify all exception
					{
						Console.WriteLine("###File Not Found or Cannot Open File### ");
						return Outbmp;
					}

				}
				// File converted to "record structure HexInData"
				// Output to BMP file

				uint PicHeight, TotalPicNum = 1, RowDataLen;

				// Width is capped at 1280. The inner width, without borders, is then rounded down
				// to a multiple of 4 so nibble packing fills whole pixels: 1920 becomes 1280, then
				// 1278 with border 1, leaving an inner width of 1276.
				if ( PanelWidth > 1280 ) PanelWidth = 1280;  
				PanelWidth =  ((PanelWidth-boarderInPixel*2u) & ~0x3u)+boarderInPixel*2u;

				// Data bytes per row after reserving index and checksum: (1276*3-4)/2 = 1912, the
				// same count OutputBmpFile writes.
				RowDataLen = (PanelWidth-boarderInPixel*2u) * 3 - 4;
				RowDataLen /= 2;
				// Total rows are the data rows, one header row per picture and the border rows,
				// plus one for a partial last row. Example: 1,000,001 bytes at 1912 per row gives
				// 523 + 1 + 2 + 1 = 527.
				PicHeight = HexInData.RecDataPtr/(RowDataLen) + TotalPicNum + boarderInPixel*2u;
				if ( (HexInData.RecDataPtr % (RowDataLen)) != 0) 
				PicHeight ++;

				// Each extra picture adds its own header row and borders; pictures are added until
				// each one fits PanelHeight.
				while ( (PicHeight / TotalPicNum) > PanelHeight)  
				{
					TotalPicNum++;
					PicHeight ++;
					PicHeight += boarderInPixel*2u;
				}
				
				// Rounds up so every picture gets the same height.
				if ( PicHeight % TotalPicNum != 0) 
					PicHeight = PicHeight / TotalPicNum+1;
				else
					PicHeight = PicHeight / TotalPicNum;

				return OutputBmpStruct( (ushort)PanelWidth , (ushort)PicHeight , (ushort)TotalPicNum );
			} // -- 1a
			else
			{
				Console.WriteLine("Isp2Bmp Version: {0}", Version );
				Console.WriteLine("Command: Isp2Bmp InputHexBinFile <OutputBmpFile> </PX> </PY>");
				Console.WriteLine("         PX: Panel Width");
				Console.WriteLine("         PY: Panel Height");
				Console.WriteLine("Example: Isp2Bmp MarsCode.Hex MarsPic.BMP /PX1920 /PY1200");
				Console.WriteLine("         Isp2Bmp MarsCode.Bin MarsPic.BMP /PX1024 /PY768");
				return Outbmp;
			}
		}
		
		/// <summary>
		/// Offsets are character positions in a line; lengths are in bytes of two characters each.
		/// MIN_TOTAL_LEN counts characters: 1+2+4+2+2 = 11.
		/// </summary>
		private enum HexFileFormat 
		{
			// Record Mark Field: 1
			RECORDMARK_ADDR = 0, 
			RECORDMARK_LEN  = 1,
  
			// Record Length Field: 1
			RECLEN_ADDR		= 1,
			RECLEN_LEN		= 1,
			
			// Load Offset Field: 2
			LOADOFFSET_ADDR = 3, 
			LOADOFFSET_LEN  = 2,

			// Record Type Field: 1
			RECTYP_ADDR		= 7,
			RECTYP_LEN		= 1,

			// Load Address Field: 2
			EXT_LINEAR_ADDR_ULBA	= 9, 	// upper linear base address in hex format: BBBB0000
			EXT_LINEAR_ADDR_ULBA_LEN= 2,

			EXT_SEGMENT_ADDR		= 9,	// segment base address in hex format: SSSS0
			EXT_SEGMENT_ADDR_LEN	= 2,
			
			RECDATA_START_ADDR		= 9,
			RECDATA_LEN				= 1,

			MIN_TOTAL_LEN			= 11		// RA + RL + LO + RT + CHKSUM
		};
	}
}
