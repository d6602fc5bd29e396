// Stand-in for an NGT-1/NGX-1 NMEA 2000 gateway, not the device: BST frames arrive on standard input
// and are answered through the bridge's MockConnection (NGT: mode 1, model 14; NGX: mode 4, model 59);
// generated bus traffic (0x93 messages) goes to standard output four times a second.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Aldaren.NmeaBridge;
using Aldaren.NmeaDemo;

namespace Aldaren.GatewayStandIn{
 static class Program{
  static int Main(string[] args){
   bool ngx=args.Length>0&&args[0]=="NGX";
   var mock=new MockConnection(ngx?4:1,ngx?59:14);var gate=new object();
   var input=Console.OpenStandardInput();var output=Console.OpenStandardOutput();
   var decoder=new Decoder();
   // MockConnection takes one whole frame a write, so each decoded frame is wrapped again.
   decoder.Frame+=b=>{var w=Decoder.Wrap(b.Take(b.Length-1).ToArray());lock(gate){try{mock.Write(w,0,w.Length);}catch(Exception e){Console.Error.WriteLine("Gateway stand-in ignored a frame: "+e.Message);}}};
   new Thread(()=>{var b=new byte[4096];int n;while((n=input.Read(b,0,b.Length))>0)decoder.Feed(b,n);Environment.Exit(0);}){IsBackground=true}.Start();
   var chunk=new byte[4096];var clock=Stopwatch.StartNew();long next=0;int i=0;
   while(true){
    int n=0;lock(gate){try{n=mock.Read(chunk,0,chunk.Length);}catch(TimeoutException){}}
    if(n>0)output.Write(chunk,0,n);
    if(clock.ElapsedMilliseconds>=next){
     // Vessel heading and water depth from source 35 in turn, with a counter in the first data bytes.
     int pgn=i%2==0?127250:128267;
     var p=new byte[19];p[0]=2;p[1]=(byte)pgn;p[2]=(byte)(pgn>>8);p[3]=(byte)(pgn>>16);p[4]=255;p[5]=35;
     Array.Copy(BitConverter.GetBytes((uint)clock.ElapsedMilliseconds),0,p,6,4);p[10]=8;p[11]=(byte)i;p[12]=(byte)(i>>8);
     var f=Decoder.Encode(0x93,p);output.Write(f,0,f.Length);i++;next+=250;
    }
    output.Flush();
   }
  }
 }
}
