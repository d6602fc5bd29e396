/*
 * Turns a raw byte stream into checked frames and parsed messages. Bytes from an IConnection go to
 * Decoder.Feed, which strips DLE/STX…DLE/ETX framing and doubled 0x10 bytes, then Complete checks
 * length and checksum and raises Frame. ReadMessage turns a frame's bytes into a Message. Encode
 * and Wrap build outgoing frames the same way in reverse. Row, View and PgnNames hold and label
 * data for display.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Aldaren.NmeaDemo{
public interface IConnection:IDisposable{void Open();int Read(byte[] buffer,int offset,int count);void Write(byte[] buffer,int offset,int count);}
sealed class SerialConnection:IConnection{
readonly SerialPort serial;
public SerialConnection(string name,int baud){
  // 8 data bits, no parity, one stop bit, no handshake; with a 200 ms ReadTimeout, Read throws
  // TimeoutException when no byte arrives in time.
  serial=new SerialPort(name,baud,Parity.None,8,StopBits.One){Handshake=Handshake.None,DtrEnable=false,RtsEnable=false,ReadTimeout=200,WriteTimeout=1000,ReadBufferSize=65536};
}
public void Open(){serial.Open();}
public int Read(byte[] buffer,int offset,int count){return serial.Read(buffer,offset,count);}  
public void Write(byte[] buffer,int offset,int count){serial.Write(buffer,offset,count);}  
public void Dispose(){serial.Dispose();}}
public sealed class Decoder{
/// <summary>
/// The decoder carries state between Feed calls, so a frame split across reads is joined; the
/// counters only ever increase.
/// </summary>
private readonly List<byte> block=new List<byte>(256);private bool inside,escape;public long ValidFrames,BadChecksum,BadLength,BadEscape,Oversize;const int MaxFrame=4096;
public event Action<byte[]> Frame;
public void Feed(byte[] bytes,int count){for(int i=0;i<count;i++){byte b=bytes[i];
 if(escape){escape=false;
  // DLE followed by STX always starts a new frame, dropping any partial one.
  if(b==0x02){block.Clear();inside=true;}
  else if(inside&&b==0x10)Add(0x10);
  else if(inside&&b==0x03){inside=false;Complete();}
  else{if(inside)BadEscape++;inside=false;block.Clear();}
 }else if(b==0x10){escape=true;}else if(inside)Add(b);}}
/// <summary>
/// An overlong frame is dropped, and bytes are ignored until the next DLE STX.
/// </summary>
void Add(byte b){if(block.Count>=MaxFrame){Oversize++;inside=false;block.Clear();return;}block.Add(b);}
void Complete(){var b=block.ToArray();block.Clear();
 if(b.Length<3){BadLength++;return;}
 // For a first byte in 0xd0–0xdf, the total length is b[1]+b[2]*256+1, so b[1]=10 and b[2]=0
 // expect 11 bytes; otherwise it is b[1]+3, so b[1]=2 expects id, length, two data bytes and
 // checksum.
 bool pdu2=b[0]>=0xd0&&b[0]<=0xdf;int length=pdu2?(b.Length<4?-1:b[1]+b[2]*256+1):b[1]+3;
 if(length!=b.Length){BadLength++;return;}
 if((b.Sum(x=>x)&0xff)!=0){BadChecksum++;return;}ValidFrames++;if(Frame!=null)Frame(b);}
public static byte[] Encode(byte id,params byte[] data){if(data.Length>255)throw new ArgumentException("BST type 1 payload exceeds 255 bytes");return Wrap(new[]{id,(byte)data.Length}.Concat(data).ToArray());}
/// <summary>
/// The checksum byte is chosen so all bytes sum to 0 mod 256: 0x01 and 0x02 sum to 3, so c is 0xFD.
/// </summary>
public static byte[] Wrap(byte[] withoutChecksum){var gross=new List<byte>{0x10,0x02};byte c=(byte)(-withoutChecksum.Sum(x=>x));foreach(byte b in withoutChecksum.Concat(new[]{c})){gross.Add(b);if(b==0x10)gross.Add(b);}gross.Add(0x10);gross.Add(0x03);return gross.ToArray();}
public static Message ReadMessage(byte[] b){int pgn,src,dst,pri,len,offset;uint timestamp;
// When the PDU byte is below 240, the low PGN byte is dropped; b[5]&3=1, b[4]=0xF1 and b[3]=0x12
// give 0x1F112, which is 127250.
if(b[0]==147){if(b.Length<14||b[12]+14!=b.Length)return null;pgn=((b[5]&3)<<16)|(b[4]<<8)|(b[4]<240?0:b[3]);src=b[7];dst=b[6];pri=b[2]&7;timestamp=BitConverter.ToUInt32(b,8);offset=13;len=b[12];}
else if(b[0]==0xd0){if(b.Length<14||b.Length>1799)return null;if((b[8]&8)!=0)return null;pgn=((b[7]&3)<<16)|(b[6]<<8)|(b[6]<240?0:b[5]);src=b[4];dst=b[3];pri=(b[7]>>2)&7;timestamp=BitConverter.ToUInt32(b,9);offset=13;len=b.Length-14;}else return null;
// For 0xd0 frames, the data runs from byte 13 and leaves out the final checksum byte.
byte[] data=new byte[len];Array.Copy(b,offset,data,0,len);return new Message{Pgn=pgn,Source=src,Destination=dst,Priority=pri,Timestamp=timestamp,Data=data,Format=b[0]};}}
public sealed class Message{public int Pgn,Source,Destination,Priority,Format;public uint Timestamp;public byte[]Data;}
public sealed class Row{public int Source,Pgn,Length;public long Count;public DateTime Seen;public string Hex,Name;public Row Copy(){return (Row)MemberwiseClone();}}
public static class PgnNames{
public static string Get(int pgn){switch(pgn){case 59392:return "ISO acknowledgement";case 59904:return "ISO request";case 60928:return "Address claim";case 126996:return "Product information";case 126998:return "Configuration information";case 127245:return "Rudder";case 127250:return "Vessel heading";case 127257:return "Attitude";case 127488:return "Engine rapid";case 127489:return "Engine dynamic";case 127501:return "Binary switch status";case 127505:return "Fluid level";case 127508:return "Battery status";case 128259:return "Water speed";case 128267:return "Water depth";case 129025:return "Position rapid";case 129026:return "COG / SOG rapid";case 129029:return "GNSS position";case 130306:return "Wind";case 130312:return "Temperature";default:return "PGN "+pgn;}}
/// <summary>
/// Stops at a 0 or 255 byte and shows non-printable bytes as '?'; a range past the array's end
/// gives "".
/// </summary>
public static string Text(byte[]data,int start,int size){if(start+size>data.Length)return"";List<char>c=new List<char>();for(int i=start;i<start+size;i++ ){if(data[i]==0||data[i]==255)break;c.Add(data[i]<32||data[i]>126?'?':(char)data[i]);}return new string(c.ToArray()).Trim();}
}
public sealed class View
{
public string State,Identity,Folder;public long Bytes,Messages,Frames,Errors,DroppedKeys;public double Seconds;public double WorkingMB,ManagedMB,SecondsSinceMessage;public Row[]Rows;public string[]Events;public bool Running;
}
}
