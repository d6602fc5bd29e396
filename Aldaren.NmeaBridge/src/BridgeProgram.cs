/*
 * Bridges a serial NMEA 2000 gateway to a line-based stdin/stdout protocol. Program either lists
 * COM ports or starts an Engine on the main thread, while a background reader thread feeds stdin
 * lines into the Engine's bounded queue. Engine probes two baud rates, checks the model and mode,
 * switches to mode 2 and pumps decoded frames into RX lines until stopped. It then restores the
 * original mode on exit. Output lines are pipe-separated, and free text is Base64. MockConnection
 * imitates gateway replies so that BridgeTests can drive whole Engine runs without hardware.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Aldaren.NmeaDemo;
using Decoder=Aldaren.NmeaDemo.Decoder;

namespace Aldaren.NmeaBridge {
 /// <summary>
 /// Wraps SerialPort at 8N1 with no handshake. The 100 ms read timeout makes an idle Read throw
 /// TimeoutException, which Pump treats as "no data", so the run loop keeps checking stop and
 /// commands.
 /// </summary>
 internal sealed class SerialConnection:IConnection{
  readonly SerialPort serial;
  public SerialConnection(string port,int baud){
   serial=new SerialPort(port,baud,Parity.None,8,StopBits.One);
   serial.Handshake=Handshake.None;
   serial.ReadTimeout=100;
   serial.WriteTimeout=1000;
   serial.ReadBufferSize=65536;
  }
  public void Open(){serial.Open();}
  public int Read(byte[] b,int offset,int count){return serial.Read(b,offset,count);}
  public void Write(byte[] b,int offset,int count){serial.Write(b,offset,count);}
  public void Dispose(){serial.Dispose();}
 }
 /// <summary>
 /// Only the thread inside Run touches the connection, decoder, replies and counters. Enqueue and
 /// Stop are the members meant for other threads: stop is volatile and commands is a
 /// BlockingCollection.
 /// </summary>
 public sealed class Engine{
  readonly Func<int,IConnection> factory;
  readonly Action<string> output;
  IConnection connection;
  volatile bool stop;
  /// <summary>
  /// changed marks that finally must restore the mode. ready keeps RX lines out until the handshake
  /// is done. bytes and messages feed the STATS line.
  /// </summary>
  int baud;bool changed;bool ready;long bytes;long messages;
  readonly Decoder decoder=new Decoder();
  readonly byte[] buffer=new byte[4096];
  /// <summary>
  /// Holds the latest reply frame per gateway command byte. OnFrame fills it and Query consumes it.
  /// </summary>
  readonly Dictionary<int,byte[]> replies=new Dictionary<int,byte[]>();
  /// <summary>
  /// Caches PGNs already enabled, so the enable round trip happens once per PGN per Engine.
  /// </summary>
  readonly HashSet<int> enabledPgns=new HashSet<int>();
  /// <summary>
  /// Capacity 128. Enqueue uses TryAdd, so a full queue returns false instead of blocking the
  /// caller.
  /// </summary>
  readonly BlockingCollection<string> commands=new BlockingCollection<string>(128);
  readonly Stopwatch age=Stopwatch.StartNew();
  /// <summary>
  /// -1 means not yet reported. OnFrame sets model and mode from a successful command-17 reply.
  /// </summary>
  int originalMode=-1;int mode=-1;int model=-1;
  public Engine(Func<int,IConnection> factory,Action<string> output){this.factory=factory;this.output=output;decoder.Frame+=OnFrame;}
  public bool Enqueue(string command){return commands.TryAdd(command);}
  public void Stop(){stop=true;}
  /// <summary>
  /// Tries the preferred rate, then the other one. Preferred 230400 tries 230400 then 115200; any
  /// other value tries it, then 115200. Each probe is an optional command-17 query with a 750 ms
  /// wait.
  /// </summary>
  public void Run(int preferredBaud){
   try{
    foreach(int b in new[]{preferredBaud,preferredBaud==115200?230400:115200}){
     if(stop)return;
     baud=b;output("INFO|"+B64("Opening exclusive COM connection at "+baud));
     connection=factory(baud);connection.Open();
     var reply=Query(17,new byte[0],750,false,false,false);
     if(reply!=null&&reply.Length>=17)break;
     connection.Dispose();connection=null;
    }
    // connection is null here when neither rate answered with a long enough reply.
    if(connection==null||mode<0)throw new IOException("No Actisense operating-mode response at 115200 or 230400 baud. Check the selected port, USB driver and adapter power.");
    // Only model IDs 14, 27 and 59 proceed. This check comes before any mode change, so an unknown
    // adapter is left as found.
    if(model!=14&&model!=27&&model!=59)throw new IOException("Unsupported gateway model ID "+model+". Select an Actisense NGT-1 or NGX-1.");
    originalMode=mode;
    if(stop)return;
    if(mode!=1&&mode!=2&&mode!=4)throw new IOException("Unsupported operating mode "+mode+"; no mode change made.");
    // When the gateway is already in mode 2, changed stays false and nothing is restored on exit.
    if(mode!=2){
     changed=true;output("INFO|"+B64("Switching mode "+originalMode+" to Transfer Receive All (2)"));
     SetMode(2,false);
     if(mode!=2)throw new IOException("Gateway did not confirm Transfer Receive All.");
    }
    ready=true;
    output("READY|"+baud+"|"+model+"|"+originalMode+"|"+mode);
    // Requests identity without waiting. OnFrame prints the reply as IDENTITY whenever it arrives.
    Send(Decoder.Encode(161,new byte[]{65}));
    long nextStats=0;
    // Each pass does one read, runs at most one command and emits STATS at most once a second.
    // Argument, timeout and IO errors from a command become ERROR lines. Any other exception ends
    // the run with FAIL.
    while(!stop){
     Pump();
     string command;
     if(commands.TryTake(out command)){
      try{Execute(command);}
      catch(ArgumentException e){output("ERROR|"+B64(e.Message));}
      catch(TimeoutException e){output("ERROR|"+B64(e.Message));}
      catch(IOException e){output("ERROR|"+B64(e.Message));}
     }
     if(age.ElapsedMilliseconds>=nextStats){
      // The last field sums the decoder's four error counters.
      output("STATS|"+bytes+"|"+messages+"|"+decoder.ValidFrames+"|"+(decoder.BadChecksum+decoder.BadLength+decoder.BadEscape+decoder.Oversize));
      nextStats=age.ElapsedMilliseconds+1000;
     }
    }
   }catch(Exception e){output("FAIL|"+B64(e.GetType().Name+": "+e.Message));}
   finally{
    // ready is cleared first so RX lines stop during shutdown. The restore passes duringStop=true
    // so its queries keep waiting although stop is set. RESTORED is written only after SetMode
    // confirms the mode.
    ready=false;
    if(changed&&connection!=null){
     try{SetMode(originalMode,true);output("RESTORED|"+originalMode);}
     catch(Exception e){output("ERROR|"+B64("Original adapter mode restoration unconfirmed: "+e.Message));}
    }
    if(connection!=null){
     try{connection.Dispose();}catch(Exception e){output("ERROR|"+B64(e.Message));}
     connection=null;
    }
    output("CLOSED");
   }
  }
  /// <summary>
  /// Sends the mode as a 16-bit little-endian value and requires an acknowledgement within 1200 ms.
  /// A timeout is read as the gateway having moved to the other serial rate. The port is reopened
  /// at that rate and the mode is queried again. Example: from mode 4 at 115200 with no
  /// acknowledgement, the port reopens at 230400 and the run reports READY|230400|59|4|2.
  /// </summary>
  void SetMode(int requested,bool duringStop){
   try{Query(17,new byte[]{(byte)requested,(byte)(requested>>8)},1200,true,duringStop,false);}
   // A query cut short by Stop is no lost acknowledgement, so the rate stays for the restoration.
   catch(TimeoutException) when(!stop||duringStop){
    connection.Dispose();connection=null;
    baud=baud==115200?230400:115200;
    connection=factory(baud);connection.Open();
    Query(17,new byte[0],1000,true,duringStop,false);
   }
   // mode is updated by OnFrame only from a successful command-17 reply.
   if(mode!=requested)throw new IOException("Gateway reported mode "+mode+" instead of "+requested);
  }
  /// <summary>
  /// Accepts STOP, ENABLE|pgn or TX|pgn|destination|priority|hex. Anything else throws
  /// ArgumentException, which Run reports as ERROR.
  /// </summary>
  void Execute(string command){
   if(command=="STOP"){stop=true;return;}
   string[] parts=command.Split('|');
   if(parts[0]=="ENABLE"&&parts.Length==2){int enablePgn;if(!int.TryParse(parts[1],out enablePgn))throw new ArgumentException("Invalid PGN");EnsureTransmit(enablePgn);return;}
   if(parts[0]!="TX"||parts.Length!=5)throw new ArgumentException("Invalid bridge command");
   int pgn,destination,priority;
   if(!int.TryParse(parts[1],out pgn)||!int.TryParse(parts[2],out destination)||!int.TryParse(parts[3],out priority))throw new ArgumentException("Invalid transmit fields");
   // PGN fits 18 bits, destination one byte, priority three bits.
   if(pgn<0||pgn>262143||destination<0||destination>255||priority<0||priority>7)throw new ArgumentException("Transmit fields out of range");
   byte[] payload=Hex(parts[4]);
   // Hex alone accepts up to 1785 bytes. For example, 448 hex digits give 224 bytes and are
   // rejected here.
   if(payload.Length>223)throw new ArgumentException("BST94 transmission is limited to 223-byte fast-packet payloads; larger transport payloads are not supported.");
   // Enabling first means a failed enable throws before anything is sent.
   EnsureTransmit(pgn);
   var frame=new byte[6+payload.Length];
   // Layout: priority, PGN in three little-endian bytes, destination, length, payload. For
   // example, TX|59904|255|6|00EE00 becomes 06 00 EA 00 FF 03 00 EE 00.
   frame[0]=(byte)priority;frame[1]=(byte)pgn;frame[2]=(byte)(pgn>>8);frame[3]=(byte)(pgn>>16);frame[4]=(byte)destination;frame[5]=(byte)payload.Length;
   Array.Copy(payload,0,frame,6,payload.Length);
   Send(Decoder.Encode(148,frame));
   output("SENT|"+pgn);
  }
  /// <summary>
  /// Sends command 71 with the PGN in BitConverter byte order plus a flag of 1. Error -996 is
  /// accepted as already enabled. The reply must echo the PGN at offset 14 with a nonzero byte 18.
  /// Command 75 must then be acknowledged before the PGN is cached.
  /// </summary>
  void EnsureTransmit(int pgn){
   if(pgn<0||pgn>262143)throw new ArgumentException("PGN out of range");
   if(enabledPgns.Contains(pgn))return;
   var request=new byte[5];Array.Copy(BitConverter.GetBytes(pgn),request,4);request[4]=1;
   byte[] reply=Query(71,request,1500,true,false,true);
   if(reply.Length<20||BitConverter.ToInt32(reply,14)!=pgn||reply[18]==0)throw new IOException("Gateway did not confirm transmit enable for PGN "+pgn);
   Query(75,new byte[0],1500,true,false,false);
   enabledPgns.Add(pgn);
  }
  /// <summary>
  /// The stale reply for this command is removed first so an earlier answer is not taken as this
  /// one. While waiting, Pump also decodes bus traffic, so RX lines keep flowing. The error code
  /// sits at offset 10. Optional queries return null on timeout.
  /// </summary>
  byte[] Query(byte bem,byte[] data,int timeout,bool required,bool duringStop=false,bool allowAlreadyEnabled=false){
   replies.Remove(bem);
   Send(Decoder.Encode(161,new byte[]{bem}.Concat(data).ToArray()));
   var watch=Stopwatch.StartNew();
   while(watch.ElapsedMilliseconds<timeout&&(!stop||duringStop)){
    Pump();
    byte[] reply;
    if(replies.TryGetValue(bem,out reply)){
     int error=BitConverter.ToInt32(reply,10);
     if(error!=0&&!(allowAlreadyEnabled&&bem==71&&error==-996))throw new IOException("Gateway rejected BEM "+bem.ToString("X2")+": "+error);
     return reply;
    }
   }
   if(required)throw new TimeoutException("No acknowledgement for gateway command "+bem.ToString("X2"));
   return null;
  }
  void Send(byte[] data){connection.Write(data,0,data.Length);}
  /// <summary>
  /// One read per call. A timeout means no data, and zero bytes is treated as a closed connection.
  /// IOException from the read ends Run with FAIL.
  /// </summary>
  void Pump(){
   int count;
   try{count=connection.Read(buffer,0,buffer.Length);}catch(TimeoutException){return;}
   if(count==0)throw new IOException("Serial connection ended");
   bytes+=count;decoder.Feed(buffer,count);
  }
  /// <summary>
  /// Type-160 frames of at least 15 bytes are command replies, keyed by byte 2. A successful
  /// command-17 reply carries the model in bytes 4-5 and the mode in bytes 14-15, little-endian.
  /// Every frame is also offered to ReadMessage, but RX is written only once ready.
  /// </summary>
  void OnFrame(byte[] b){
   if(b[0]==160&&b.Length>=15){
    replies[b[2]]=b;
    if(b[2]==17&&b.Length>=17&&BitConverter.ToInt32(b,10)==0){model=b[4]|b[5]<<8;mode=b[14]|b[15]<<8;}
    if(b[2]==65)output("IDENTITY|"+BitConverter.ToString(b).Replace("-",""));
   }
   Message m=Decoder.ReadMessage(b);
   if(m==null||!ready)return;
   messages++;
   output("RX|"+m.Pgn+"|"+m.Timestamp+"|"+m.Priority+"|"+m.Source+"|"+m.Destination+"|"+BitConverter.ToString(m.Data).Replace("-",""));
  }
  /// <summary>
  /// Base64 keeps pipes and newlines in messages from breaking the line format.
  /// </summary>
  public static string B64(string value){return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));}
  /// <summary>
  /// Needs an even length of at most 3570 digits (1785 bytes). An empty string yields an empty
  /// payload.
  /// </summary>
  public static byte[] Hex(string text){
   if(text.Length>3570||text.Length%2!=0)throw new ArgumentException("Invalid hex payload length");
   var result=new byte[text.Length/2];
   for(int i=0;i<result.Length;i++){byte v;if(!byte.TryParse(text.Substring(2*i,2),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out v))throw new ArgumentException("Invalid hex payload");result[i]=v;}
   return result;
  }
 }
 /// <summary>
 /// outputLock serializes lines from the reader thread and the engine thread, and each line is
 /// flushed at once.
 /// </summary>
 internal static class Program{
  static readonly object outputLock=new object();
  static void Output(string line){lock(outputLock){Console.WriteLine(line);Console.Out.Flush();}}
  /// <summary>
  /// Bad usage returns 2. A speed other than 115200 or 230400 also returns 2, with no output.
  /// </summary>
  static int Main(string[] args){
   if(args.Length==1&&args[0]=="--self-test") return BridgeTests.Run();
   if(args.Length==2&&args[0]=="--mock") return BridgeTests.RunMock(args[1]);
   if(args.Length==1&&args[0]=="--list"){
    var names=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    // The WMI lookup only supplies friendly names. If it fails, the error goes to stderr and ports
    // are still listed.
    try{using(var searcher=new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
     using(var results=searcher.Get())
     foreach(System.Management.ManagementObject o in results){
      var name=Convert.ToString(o["Name"]);var m=Regex.Match(name,@"\((COM\d+)\)",RegexOptions.IgnoreCase);
      if(m.Success)names[m.Groups[1].Value]=name;o.Dispose();}}
    catch(Exception e){Console.Error.WriteLine(e.Message);}
    // Sorting by length, then text, puts COM2 before COM10. Substring(3) drops the COM prefix, and
    // the port name stands in when no friendly name was found.
    foreach(string p in SerialPort.GetPortNames().OrderBy(x=>x.Length).ThenBy(x=>x)){string n;names.TryGetValue(p,out n);Output("PORT|"+p.Substring(3)+"|"+Engine.B64(n??p));}
    return 0;}
   if(args.Length<2||args[0]!="--connect"||!Regex.IsMatch(args[1],"^COM[0-9]+$",RegexOptions.IgnoreCase)){Output("FAIL|"+Engine.B64("Usage: --list or --connect COM<number> [115200|230400]"));return 2;}
   int speed=115200;if(args.Length>2&&(!int.TryParse(args[2],out speed)||(speed!=115200&&speed!=230400)))return 2;
   string port=args[1];Engine engine=new Engine(baud=>new SerialConnection(port,baud),Output);
   // STOP stops the engine directly, and other lines are queued. finally also stops the engine
   // when stdin closes. IsBackground keeps this thread from holding the process open.
   Thread reader=new Thread(()=>{try{string line;while((line=Console.ReadLine())!=null){if(line=="STOP"){engine.Stop();return;}if(!engine.Enqueue(line))Output("ERROR|"+Engine.B64("Transmit queue full"));}}finally{engine.Stop();}})
    {IsBackground=true};
   reader.Start();
   // Blocks until stop or failure. The exit code is 0 even after FAIL.
   engine.Run(speed);
   return 0;
  }
 }

 /// <summary>
 /// Write decodes each outgoing frame with a fresh Decoder, records it and queues reply bytes. Read
 /// hands out at most 5 bytes per call, so the engine sees fragmented frames. An empty queue sleeps
 /// 10 ms and throws TimeoutException, as the serial port does.
 /// </summary>
 public sealed class MockConnection:IConnection{
  public int Mode,Model;public bool Closed;public bool FailWrites;public bool FailReads;public bool SuppressFirstModeSetResponse;public bool AlreadyEnabled;
  readonly Queue<byte> pending=new Queue<byte>();
  public readonly List<byte[]> Writes=new List<byte[]>();
  public MockConnection(int mode,int model){Mode=mode;Model=model;}
  public void Open(){Closed=false;}
  /// <summary>
  /// Reply packs the command byte at 0, sequence at 1, model at 2, the error code at 8 and data
  /// from 12, then wraps the whole as a type-160 frame.
  /// </summary>
  void Reply(byte bem,byte[] data,byte sequence=0,int error=0){
   var p=new byte[12+data.Length];p[0]=bem;p[1]=sequence;p[2]=(byte)Model;p[4]=123;
   Array.Copy(data,0,p,12,data.Length);Array.Copy(BitConverter.GetBytes(error),0,p,8,4);
   foreach(var x in Decoder.Encode(160,p))pending.Enqueue(x);
  }
  public void Write(byte[] buffer,int offset,int count){
   if(FailWrites)throw new IOException("Injected unplug");
   byte[] frame=null;var d=new Decoder();d.Frame+=b=>frame=b;
   d.Feed(buffer.Skip(offset).Take(count).ToArray(),count);
   if(frame==null)throw new Exception("Bad outgoing frame");Writes.Add(frame);
   if(frame[0]==148)return;if(frame[0]!=161)throw new Exception("Unexpected BST command");
   byte c=frame[2];
   // A command-17 frame with frame[1]==3 carries a mode to set. When SuppressFirstModeSetResponse
   // is set, the first such set changes Mode but sends no reply, which leads SetMode into its rate
   // switch.
   if(c==17){if(frame[1]==3)Mode=frame[3]|frame[4]<<8;if(frame[1]==3&&SuppressFirstModeSetResponse){SuppressFirstModeSetResponse=false;return;}Reply(c,BitConverter.GetBytes((ushort)Mode));}
   else if(c==71){var d2=new byte[5];Array.Copy(frame,3,d2,0,5);Reply(c,d2,0,AlreadyEnabled?-996:0);}
   else if(c==75)Reply(c,new byte[0]);
   else if(c==65){
    // Answers identity with two replies (sequences 2 and 3), then queues a bus message frame that
    // the self-test expects to surface as RX|127250.
    var id=new byte[32];var nm=Encoding.ASCII.GetBytes(Model==59?"NGX-1 MOCK":"NGT-1 MOCK");Array.Copy(nm,id,nm.Length);Reply(c,id,2);
    var fw=new byte[32];Array.Copy(Encoding.ASCII.GetBytes("TEST FIRMWARE"),fw,13);Reply(c,fw,3);
    foreach(var x in Decoder.Encode(147,new byte[]{3,18,241,1,255,35,0,0,0,0,8,0,16,39,0,0,0,0,0}))pending.Enqueue(x);
   }
  }
  public int Read(byte[] buffer,int offset,int count){
   if(FailReads)throw new IOException("Injected unplug");
   if(pending.Count==0){Thread.Sleep(10);throw new TimeoutException();}
   int n=Math.Min(5,Math.Min(count,pending.Count));for(int i=0;i<n;i++)buffer[offset+i]=pending.Dequeue();return n;
  }
  public void Dispose(){Closed=true;}
 }
 /// <summary>
 /// Each scenario runs an Engine on its own thread against a mock. Check counts checks and throws
 /// on the first failure. Wait polls up to 300 times at 10 ms.
 /// </summary>
 internal static class BridgeTests{
  static int checks;
  static void Check(bool ok,string name){checks++;if(!ok)throw new Exception(name);}
  static void Wait(Func<bool> predicate,string name){for(int i=0;i<300&&!predicate();i++)Thread.Sleep(10);Check(predicate(),name);}
  static bool Has(List<string> lines,string prefix){lock(lines)return lines.Any(x=>x.StartsWith(prefix));}
  public static int Run(){
   try{
    Check(Environment.Is64BitProcess,"x64 helper");
    // An already-enabled reply (-996) must still lead to SENT with no ERROR or FAIL.
    var existing=new MockConnection(1,14){AlreadyEnabled=true};var existingLines=new List<string>();
    var existingEngine=new Engine(b=>existing,line=>{lock(existingLines)existingLines.Add(line);});
    var existingThread=new Thread(()=>existingEngine.Run(115200));existingThread.Start();
    Wait(()=>Has(existingLines,"READY|"),"already-enabled fixture ready");
    existingEngine.Enqueue("TX|59904|101|6|16F001");
    Wait(()=>Has(existingLines,"SENT|59904"),"already-enabled ISO configuration request transmitted");
    existingEngine.Stop();Check(existingThread.Join(4000),"already-enabled fixture closes");
    Check(!Has(existingLines,"ERROR|")&&!Has(existingLines,"FAIL|"),"already-enabled ACK accepted by helper");
    // Initial modes 1, 2 and 4 each go through handshake, fragmented RX, one TX, an oversized TX
    // and stop. Mode 4 uses model 59, the others 14.
    foreach(int initial in new[]{1,2,4}){
     var mock=new MockConnection(initial,initial==4?59:14);var lines=new List<string>();
     var engine=new Engine(b=>mock,line=>{lock(lines)lines.Add(line);});
     var thread=new Thread(()=>engine.Run(115200));thread.Start();
     Wait(()=>Has(lines,"READY|"),"mode handshake ready");
     Wait(()=>Has(lines,"RX|127250|"),"fragmented PGN reception");
     engine.Enqueue("TX|59904|255|6|00EE00");Wait(()=>Has(lines,"SENT|59904"),"outbound request accepted");
     // 448 zeros make 224 bytes, so this TX is rejected and only one type-148 write is expected.
     engine.Enqueue("TX|59904|255|6|"+new string('0',448));Wait(()=>Has(lines,"ERROR|"),"oversized transmit rejected");
     engine.Stop();Check(thread.Join(4000),"orderly stop");
     Check(mock.Closed&&mock.Mode==initial,"mode restored and exclusive handle closed");
     Check(mock.Writes.Count(x=>x[0]==148)==1,"exactly one bus transmit frame");
     Check(mock.Writes.Where(x=>x[0]==161).All(x=>x[2]==17||x[2]==65||x[2]==71||x[2]==75),"no EEPROM/flash commands");
     if(initial!=2)Check(Has(lines,"RESTORED|"+initial),"restoration acknowledged");
    }
    var unknown=new MockConnection(4,999);var badLines=new List<string>();
    // Runs on this thread because Run returns by itself after the model check fails.
    new Engine(b=>unknown,line=>badLines.Add(line)).Run(115200);
    Check(Has(badLines,"FAIL|")&&unknown.Mode==4&&unknown.Closed,"unknown model not switched");
    var lost=new MockConnection(4,59);var lostLines=new List<string>();var disconnected=new Engine(b=>lost,line=>{lock(lostLines)lostLines.Add(line);});
    // Failing reads after READY make Pump throw. The restore attempt then fails too, so no
    // RESTORED may appear.
    var lostThread=new Thread(()=>disconnected.Run(115200));lostThread.Start();Wait(()=>Has(lostLines,"READY|"),"fault fixture ready");lost.FailReads=true;
    Check(lostThread.Join(4000)&&lost.Closed,"unplug releases port");Check(Has(lostLines,"FAIL|")&&!Has(lostLines,"RESTORED|"),"unplug does not falsely confirm restoration");
    // The factory returns the same mock at any baud, so the reopen after the suppressed reply
    // reaches the same simulated gateway.
    var switching=new MockConnection(4,59){SuppressFirstModeSetResponse=true};var switchingLines=new List<string>();
    var baudSwitch=new Engine(b=>switching,line=>{lock(switchingLines)switchingLines.Add(line);});
    var switchThread=new Thread(()=>baudSwitch.Run(115200));switchThread.Start();
    Wait(()=>Has(switchingLines,"READY|230400|59|4|2"),"mode switch can change COM baud");
    baudSwitch.Stop();Check(switchThread.Join(4000)&&switching.Mode==4&&switching.Closed,"baud-switch restoration and release");
    // A stop while the switch waits for its acknowledgement is no lost acknowledgement: the rate stays and the mode is restored.
    var stopping=new MockConnection(4,59){SuppressFirstModeSetResponse=true};var stoppingBauds=new List<int>();var stoppingLines=new List<string>();
    // Records each baud the factory is asked for, so the check can prove 230400 was never tried.
    var stopSwitch=new Engine(b=>{stoppingBauds.Add(b);return stopping;},line=>{lock(stoppingLines)stoppingLines.Add(line);});
    var stopThread=new Thread(()=>stopSwitch.Run(115200));stopThread.Start();Wait(()=>stopping.Mode==2,"mode switch requested");stopSwitch.Stop();
    Check(stopThread.Join(4000)&&!stoppingBauds.Contains(230400)&&Has(stoppingLines,"RESTORED|4")&&stopping.Closed,"stop during mode switch keeps the rate and restores");
    // This engine never runs, so nothing drains the queue: 128 adds fit and the 129th is refused.
    var queueEngine=new Engine(b=>new MockConnection(1,14),line=>{});
    for(int i=0;i<128;i++)Check(queueEngine.Enqueue("ENABLE|59904"),"bounded queue accepts capacity");
    Check(!queueEngine.Enqueue("ENABLE|59904"),"bounded queue rejects overflow");
    Console.WriteLine("PASS: "+checks+" bridge checks; mode 1/2/4, identity, fragmented RX, validated TX, restoration, unknown model and unplug. Mock adapters only.");
    return 0;
   }catch(Exception e){Console.Error.WriteLine("FAIL: "+e);return 1;}
  }
  /// <summary>
  /// Profile NGX gives model 59 in mode 4; any other profile gives model 14 in mode 1. Unlike Main,
  /// a full queue here is not reported.
  /// </summary>
  public static int RunMock(string profile){
   int model=profile=="NGX"?59:14;int mode=profile=="NGX"?4:1;
   var mock=new MockConnection(mode,model);var gate=new object();Action<string> output=line=>{lock(gate){Console.WriteLine(line);Console.Out.Flush();}};
   var engine=new Engine(baud=>mock,output);
   Console.Error.WriteLine("TEST GATEWAY - NO HARDWARE ACCESSED");
   var reader=new Thread(()=>{string line;while((line=Console.ReadLine())!=null){if(line=="STOP"){engine.Stop();return;}engine.Enqueue(line);}engine.Stop();})
    {IsBackground=true};reader.Start();engine.Run(115200);return 0;
  }
 }
}
