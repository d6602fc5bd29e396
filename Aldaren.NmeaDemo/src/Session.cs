/*
 * Runs one capture session against an NMEA 2000 serial adapter, or against generated data. Start
 * makes a per-session report folder and starts a background worker. The worker opens the capture
 * files, then reads the connection or generates frames until Stop sets a flag. Received bytes go
 * to a capped raw capture and to the Decoder, whose Frame event drives HandleFrame: adapter
 * replies update mode and identity, and decoded messages update per-source/PGN rows and a capped
 * CSV. Counters, rows, events and state are shared with callers under the gate lock, which
 * Snapshot and WriteReport take to copy them.
 */
namespace Aldaren.NmeaDemo {
 using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Threading;
 public sealed class Session {
  /// <summary>
  /// Byte cap applied separately to raw-rx.bin and to messages.csv; bytes beyond it are still
  /// counted and decoded, just not stored.
  /// </summary>
  const long CaptureLimit=16*1024*1024;
  /// <summary>
  /// Guards counters, rows, events, state and the writers; Monitor locks are reentrant, so
  /// WriteReport can call Snapshot while already holding it.
  /// </summary>
  readonly object gate=new object();
  readonly string portName,adapter,notes;readonly int baud;readonly bool simulation;readonly IConnection testConnection;IConnection port;
  readonly Dictionary<string,Row> rows=new Dictionary<string,Row>();
  /// <summary>
  /// Frame count per first frame byte, listed in the report and used to stop logging adapter error
  /// replies once that id passes 50 frames.
  /// </summary>
  readonly Dictionary<int,long> ids=new Dictionary<int,long>();
  readonly Queue<string> events=new Queue<string>();
  readonly Decoder decoder=new Decoder();readonly Stopwatch clock=new Stopwatch();readonly byte[] readBuffer=new byte[4096];
  FileStream raw;StreamWriter csv,eventFile,metrics;Thread worker;
  volatile bool stop,receiveAll,running;
  /// <summary>
  /// observedMode stays -1 until the first error-free mode reply; originalMode is set by that first
  /// reply, is never overwritten, and is the mode a restore sends back.
  /// </summary>
  long byteCount,messageCount,payloadErrors,droppedKeys;int? originalMode,expectedMode;int observedMode=-1;bool modeChanged,restoreVerified;long modeAckCount;
  long rawWritten,csvWritten;
  double lastMessageSeconds; string state="Ready",identity="No adapter response yet",lastError="None";
  readonly string[] identityParts=new string[4]; // model, firmware, hardware, serial
  string folder; int legacyPart; DateTime started;

  public Session(string portName,int baud,string adapter,string notes,bool simulation,IConnection testConnection=null){this.portName=portName;this.baud=baud;this.adapter=adapter;this.notes=notes;this.simulation=simulation;this.testConnection=testConnection;decoder.Frame+=HandleFrame;}

  public void Start(string reportRoot=null){
   started=DateTime.UtcNow;
   string root=reportRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Aldaren","NMEA2000-Demo","Reports");
   // The name joins start time to milliseconds, SIMULATION or the port name, and six hex digits of
   // a new Guid, so two sessions started in the same millisecond still get separate folders.
   folder=Path.Combine(root,started.ToString("yyyyMMdd-HHmmss-fff")+"-"+(simulation?"SIMULATION":portName)+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
   Directory.CreateDirectory(folder);
   // running is set before the worker starts, so a Snapshot taken right after Start reports the
   // session as running; Run clears it in its finally block.
   running=true;
   worker=new Thread(Run){IsBackground=true,Name="NMEA2000 capture"};
   worker.Start();
  }
  /// <summary>
  /// Only sets a flag; the worker sees it on its next loop pass, then restores the adapter mode if
  /// needed and writes the final report.
  /// </summary>
  public void Stop(){stop=true;}
  /// <summary>
  /// Read only by the RunSerial loop, which clears it and calls EnableReceiveAll on the worker
  /// thread; in simulation it has no effect.
  /// </summary>
  public void RequestReceiveAll(){receiveAll=true;}

  /// <summary>
  /// Rows are cloned and sorted by source then PGN, so the caller can read them while capture
  /// continues.
  /// </summary>
  public View Snapshot(){
   lock(gate)return new View{
    State=state,Identity=identity,Folder=folder,Bytes=byteCount,Messages=messageCount,
    Frames=decoder.ValidFrames,Errors=decoder.BadChecksum+decoder.BadLength+decoder.BadEscape+decoder.Oversize+payloadErrors,
    DroppedKeys=droppedKeys,
    Seconds=clock.Elapsed.TotalSeconds,WorkingMB=Process.GetCurrentProcess().WorkingSet64/1048576.0,ManagedMB=GC.GetTotalMemory(false)/1048576.0,
    SecondsSinceMessage=messageCount>0?clock.Elapsed.TotalSeconds-lastMessageSeconds:-1.0,
    Rows=rows.Values.OrderBy(x=>x.Source).ThenBy(x=>x.Pgn).Select(x=>x.Copy()).ToArray(),Events=events.ToArray(),Running=running
   };
  }

  void Log(string text){
   lock(gate){
    string item=DateTime.UtcNow.ToString("o")+" "+text;
    // Keeps the latest 200 entries in memory; the file check runs before each write, so the file
    // can pass 1 MiB by one line before writing stops.
    if(events.Count==200)events.Dequeue();events.Enqueue(item);
    if(eventFile!=null&&eventFile.BaseStream.Position<1024*1024){eventFile.WriteLine(item);eventFile.Flush();}
   }
  }
  void SetState(string value){lock(gate)state=value;Log(value);}
  void Run(){
   clock.Start();
   try{
    raw=File.Create(Path.Combine(folder,"raw-rx.bin"));
    csv=new StreamWriter(Path.Combine(folder,"messages.csv"),false,Encoding.UTF8);
    metrics=new StreamWriter(Path.Combine(folder,"metrics.csv"),false,Encoding.UTF8);metrics.WriteLine("utc,elapsed_s,working_set_mb,managed_heap_mb,bytes,messages,decode_errors");
    eventFile=new StreamWriter(Path.Combine(folder,"events.txt"),false,Encoding.UTF8);
    csv.WriteLine("utc,format,pgn,source,destination,priority,device_timestamp_ms,data_hex");
    Log("Demo v1.0; process="+(Environment.Is64BitProcess?"x64":"x86")+"; declared adapter="+adapter);
    if(simulation){SetState("SIMULATION - generated data, no hardware proof");RunSimulation();}
    else RunSerial();
   }catch(Exception ex){lock(gate)lastError=ex.GetType().Name+": "+ex.Message;SetState("ERROR: "+lastError);if(modeChanged)Log("Adapter mode restoration could not be confirmed. Check its mode in Actisense Toolkit before normal use.");}
   finally{
    try{if(port!=null)port.Dispose();}catch(Exception ex){Log("Close: "+ex.Message);}
    clock.Stop();if(!state.StartsWith("ERROR"))SetState(simulation?"Simulation stopped":"Disconnected");
    try{WriteReport();}catch(Exception ex){lock(gate){lastError="Report: "+ex.Message;state=lastError;}}
    try{if(raw!=null)raw.Dispose();if(csv!=null)csv.Dispose();if(metrics!=null)metrics.Dispose();}catch(Exception ex){Log("Capture close: "+ex.Message);}
    lock(gate)running=false;
    if(eventFile!=null)eventFile.Dispose();
   }
  }
  void RunSerial(){
   SetState("Opening "+portName+" at "+baud);
   port=testConnection??new SerialConnection(portName,baud);
   port.Open();
   SetState("Port open - waiting for valid NMEA2000 messages");
   // Both queries go out before the loop; replies come back as 0xA0 frames for HandleResponse, and
   // the first mode reply sets originalMode, which EnableReceiveAll requires.
   Send(Decoder.Encode(0xA1,new byte[]{0x11}),"Query operating mode (local adapter query)");
   Send(Decoder.Encode(0xA1,new byte[]{0x41}),"Query product information (local adapter query)");
   double nextReport=0;
   // Each pass does one read, services a pending receive-all request, and rewrites the report
   // every 10 seconds of elapsed time.
   while(!stop){ReadOnce();if(receiveAll){receiveAll=false;EnableReceiveAll();}if(clock.Elapsed.TotalSeconds>=nextReport){WriteReport();nextReport=clock.Elapsed.TotalSeconds+10;}}
   if(modeChanged&&originalMode.HasValue){
    SetState("Restoring original adapter mode...");expectedMode=originalMode;long before=modeAckCount;
    Send(Decoder.Encode(0xA1,new byte[]{0x11,(byte)originalMode.Value,(byte)(originalMode.Value>>8)}),"Restore original operating mode");
    // Waits up to 2000 ms for a new mode reply; restoration counts as confirmed only if a reply
    // arrived and shows the original mode, so original mode 1 with no reply in time leaves
    // restoreVerified false.
    var wait=Stopwatch.StartNew();while(wait.ElapsedMilliseconds<2000&&modeAckCount==before)ReadOnce();
    restoreVerified=modeAckCount>before&&observedMode==originalMode.Value;
    Log(restoreVerified?"Original adapter mode confirmed restored.":"RESTORATION UNCONFIRMED: verify operating mode in Actisense Toolkit.");
   }
  }
  void EnableReceiveAll(){
   if(!originalMode.HasValue){Log("No mode response received; receive-all refused. Verify baud and binary gateway configuration.");return;}
   if(originalMode.Value==2){Log("Adapter already in receive-all mode.");return;}
   if(originalMode.Value!=1){Log("Mode "+originalMode.Value+" is not normal binary gateway mode; no change made. Configure PC gateway mode in Actisense Toolkit.");return;}
   if(modeChanged){Log("Receive-all already requested; current observed mode="+observedMode);return;}
   // modeChanged is set before sending, so stopping tries a restore even if no acknowledgement
   // comes back; the mode goes out as two low-first bytes, 2 and 0.
   modeChanged=true;expectedMode=2;
   Send(Decoder.Encode(0xA1,new byte[]{0x11,2,0}),"Request receive-all for this session; no EEPROM/flash commit");
  }
  void Send(byte[] bytes,string description){port.Write(bytes,0,bytes.Length);Log("TX LOCAL: "+description+"; "+BitConverter.ToString(bytes));}
  /// <summary>
  /// A timeout returns without feeding anything; any other exception ends the session through Run's
  /// catch.
  /// </summary>
  void ReadOnce(){int n;try{n=port.Read(readBuffer,0,readBuffer.Length);}catch(TimeoutException){return;}AcceptBytes(readBuffer,n);}
  void AcceptBytes(byte[] bytes,int n){
   int acceptedRaw;
   lock(gate){
    byteCount+=n;
    // For example, with rawWritten at CaptureLimit-100 and n=4096, only 100 bytes are stored,
    // while byteCount grows by 4096 and the decoder still receives all of them.
    acceptedRaw=(int)Math.Min(n,CaptureLimit-rawWritten);
    if(acceptedRaw>0){raw.Write(bytes,0,acceptedRaw);rawWritten+=acceptedRaw;}
    decoder.Feed(bytes,n);
   }
  }
  void HandleFrame(byte[] b){
   // Every frame is counted by its first byte, including frames that then fail to decode.
   long c; ids.TryGetValue(b[0],out c); ids[b[0]]=c+1;
   if(b[0]==0xA0&&b.Length>=15)HandleResponse(b);
   var m=Decoder.ReadMessage(b);
   // Undecodable frames count as payload errors only for id 0x93, or for 0xD0 when bit 3 of byte 8
   // is clear; other ids are dropped without a count.
   if(m==null){if(b[0]==0x93||(b[0]==0xD0&&b.Length>=9&&(b[8]&8)==0))payloadErrors++;return;}
   messageCount++;lastMessageSeconds=clock.Elapsed.TotalSeconds;
   if(!simulation&&messageCount==1)SetState("LIVE - valid NMEA2000 messages received");
   string hex=BitConverter.ToString(m.Data).Replace("-","");
   string key=m.Source+":"+m.Pgn;
   // At most 1024 source:PGN rows are tracked; a message with a new key past that limit increments
   // droppedKeys and returns before the CSV write, though messageCount already includes it.
   Row row;if(!rows.TryGetValue(key,out row)){if(rows.Count>=1024){droppedKeys++;return;}row=new Row{Source=m.Source,Pgn=m.Pgn,Name=PgnNames.Get(m.Pgn)};rows[key]=row;}
   row.Count++;row.Length=m.Data.Length;row.Hex=hex;row.Seen=DateTime.UtcNow;
   string csvLine=row.Seen.ToString("o")+","+m.Format.ToString("X2")+","+m.Pgn+","+m.Source+","+m.Destination+","+m.Priority+","+m.Timestamp+","+hex;
   // Size is estimated as characters plus two for CRLF; a line that would pass CaptureLimit is
   // skipped, though a shorter later line may still fit.
   if(csvWritten+csvLine.Length+2<=CaptureLimit){csv.WriteLine(csvLine);csvWritten+=csvLine.Length+2;}
  }
  void HandleResponse(byte[] b){
   // Byte 2 selects the reply type; 0x11 and 0x41 match the mode and product queries sent in
   // RunSerial.
   int error=BitConverter.ToInt32(b,10);
   if(b[2]==0x11){
    // Mode is bytes 14 and 15, low byte first, so 02 00 gives 2.
    if(error==0&&b.Length>=17){observedMode=b[14]|(b[15]<<8);modeAckCount++;if(originalMode==null)originalMode=observedMode;Log("Adapter operating mode="+observedMode+(expectedMode.HasValue?"; expected="+expectedMode.Value:""));}
    else Log("Operating-mode response error="+error+"; bytes="+b.Length);
   }else if(b[2]==0x41&&error==0){
    int payload=b.Length-15;
    // A reply with 17 at offset 14 carries all four 32-byte strings at once. Otherwise a 6-byte
    // payload resets legacyPart to 1, and each 32-byte payload fills one part chosen by byte 3
    // when it is 2 to 5, else by the next legacyPart value. Replies that arrive in order therefore
    // fill model, firmware, hardware, then serial.
    if(payload>=138&&BitConverter.ToUInt32(b,14)==17){identityParts[0]=PgnNames.Text(b,22,32);identityParts[1]=PgnNames.Text(b,54,32);identityParts[2]=PgnNames.Text(b,86,32);identityParts[3]=PgnNames.Text(b,118,32);}
    else if(payload==6)legacyPart=1;
    else if(payload==32){int number=b[3]>=2&&b[3]<=5?b[3]:++legacyPart;if(number>=2&&number<=5)identityParts[number-2]=PgnNames.Text(b,14,32);}
    // Parts not yet received show as pending; the string is rebuilt and logged after every product
    // reply.
    identity=string.Join(" | ",identityParts.Select((s,i)=>new[]{"Model: ","FW: ","HW: ","Serial: "}[i]+(s??"pending")));Log("Adapter identity: "+identity);
   }else if(error!=0&&ids[b[0]]<=50)Log("Adapter response BEM="+b[2].ToString("X2")+", error="+error);
  }
  void RunSimulation(){
   identity="SIMULATED adapter - no USB connection";
   int i=0;double nextReport=0;
   while(!stop){
    // For example, i=5 gives PGN 127250 (5%4=1), byte 5 = 22 and a counter of 500. data[2]
    // wraps every 256 frames.
    byte[] data=new byte[]{0,0x10,(byte)i,0,0,0,0,0xFF};int pgn=new[]{128267,127250,130306,127508}[i%4];
    // The 19-byte payload is: byte 0 = 3, the PGN in three low-first bytes, 0xFF, a byte cycling
    // 20 to 22, the counter i*100 in four bytes, length 8, then the eight data bytes.
    byte[] payload=new byte[19];payload[0]=3;payload[1]=(byte)pgn;payload[2]=(byte)(pgn>>8);payload[3]=(byte)(pgn>>16);
    payload[4]=0xFF;payload[5]=(byte)(20+i%3);Array.Copy(BitConverter.GetBytes((uint)(i*100)),0,payload,6,4);payload[10]=8;Array.Copy(data,0,payload,11,8);
    // Generated frames go through AcceptBytes like serial input, so they are stored, decoded and
    // counted the same way.
    var frame=Decoder.Encode(0x93,payload);AcceptBytes(frame,frame.Length);
    i++;if(clock.Elapsed.TotalSeconds>=nextReport){WriteReport();nextReport=clock.Elapsed.TotalSeconds+10;}
    // Gives about ten frames per second; the report cadence matches the serial loop.
    Thread.Sleep(100);
   }
  }

  /// <summary>
  /// Holds gate while building, so capture waits until it finishes; the worker calls it every 10
  /// seconds and once on exit.
  /// </summary>
  public void WriteReport(){
   lock(gate){
    if(raw!=null)raw.Flush();if(csv!=null)csv.Flush();
    var v=Snapshot();var s=new StringBuilder();
    s.AppendLine("Aldaren NMEA2000 connection demo v1.0");
    s.AppendLine("Kind: "+(simulation?"SIMULATION - NOT HARDWARE EVIDENCE":(testConnection!=null?"TEST TRANSPORT - NOT HARDWARE EVIDENCE":"HARDWARE SESSION")));
    s.AppendLine("Started UTC: "+started.ToString("o"));
    s.AppendLine("Updated UTC: "+DateTime.UtcNow.ToString("o"));
    s.AppendLine("Windows: "+Environment.OSVersion+"; .NET: "+Environment.Version+"; process x64: "+Environment.Is64BitProcess);
    s.AppendLine("Declared adapter: "+adapter+"; Port: "+portName+"; baud: "+baud);
    s.AppendLine("Tester notes: "+notes);
    s.AppendLine("Adapter response: "+identity);
    s.AppendLine("State: "+state+"; last error: "+lastError);
    s.AppendLine("Elapsed seconds: "+v.Seconds.ToString("F1",CultureInfo.InvariantCulture));
    s.AppendLine("Seconds since last N2K message (-1=none): "+v.SecondsSinceMessage.ToString("F1",CultureInfo.InvariantCulture));
    s.AppendLine("Serial bytes: "+byteCount+"; valid BST frames: "+decoder.ValidFrames+"; NMEA2000 received messages: "+messageCount);
    s.AppendLine("Checksum failures: "+decoder.BadChecksum+"; frame lengths: "+decoder.BadLength+"; escape errors: "+decoder.BadEscape+"; oversized frames: "+decoder.Oversize+"; malformed N2K payloads: "+payloadErrors);
    s.AppendLine("Frame IDs: "+string.Join(", ",ids.OrderBy(x=>x.Key).Select(x=>x.Key.ToString("X2")+"="+x.Value)));
    s.AppendLine("Distinct source addresses observed: "+string.Join(", ",v.Rows.Select(x=>x.Source).Distinct().OrderBy(x=>x)));
    s.AppendLine("Working set MB: "+v.WorkingMB.ToString("F1",CultureInfo.InvariantCulture)+"; managed heap MB: "+v.ManagedMB.ToString("F1",CultureInfo.InvariantCulture));
    s.AppendLine("Original mode: "+originalMode+"; latest mode: "+observedMode+"; change requested: "+modeChanged+"; restoration confirmed: "+restoreVerified);
    s.AppendLine("Capture bytes stored: "+rawWritten+"/"+CaptureLimit+"; CSV approx bytes: "+csvWritten+"/"+CaptureLimit+"; live row limit: 1024; untracked arrivals: "+droppedKeys);
    // PASS requires a hardware session with at least one decoded message; simulation and injected
    // transports never pass.
    s.AppendLine("Reception result: "+(simulation?"NOT TESTED (simulation)":(testConnection!=null?"NOT TESTED (injected transport)":(messageCount>0?"PASS - checksum-valid NMEA2000 receive messages observed":"NOT PROVEN - port opening or local responses alone do not establish reception"))));
    s.AppendLine("This demo does not prove native DLL ABI compatibility, Designer integration, PGN field decoding, or bus transmission.");
    s.AppendLine("Only local product/mode queries and an optional temporary gateway mode change are transmitted. No BST94/D0 transmit messages, EEPROM writes, flash writes, or instrument controls are sent.");
    s.AppendLine("Data below and raw captures may include vessel positions, equipment identifiers and serial numbers.");
    s.AppendLine();s.AppendLine("SOURCE,PGN,NAME,COUNT,LENGTH,LAST_UTC,LATEST_HEX");
    foreach(var r in v.Rows)s.AppendLine(r.Source+","+r.Pgn+","+r.Name+","+r.Count+","+r.Length+","+r.Seen.ToString("o")+","+r.Hex);
    // metrics.csv gets one row per report until the file reaches 1 MiB.
    if(metrics!=null&&metrics.BaseStream.Position<1024*1024){metrics.WriteLine(string.Join(",",new[]{DateTime.UtcNow.ToString("o"),v.Seconds.ToString("F1",CultureInfo.InvariantCulture),v.WorkingMB.ToString("F1",CultureInfo.InvariantCulture),v.ManagedMB.ToString("F1",CultureInfo.InvariantCulture),byteCount.ToString(),messageCount.ToString(),v.Errors.ToString()}));metrics.Flush();}
    string file=Path.Combine(folder,"report.txt");string temp=file+".tmp";
    // The text goes to a .tmp file first, and report.txt is replaced only after the new text is
    // fully written.
    File.WriteAllText(temp,s.ToString(),Encoding.UTF8);
    if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);
   }
  }
 }
}
