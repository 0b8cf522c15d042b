/*
 * Exports a supported game's native assets from its imported data archives into a zip-format .pak
 * under a per-build folder in the settings home. Ensure checks the imported executable's SHA-256
 * on a background task, then hands off to Export. Export snapshots the archives, derives an
 * identity from them, takes an exclusive lock file and returns an existing export if Reuse finds
 * one. Otherwise it copies each indexed asset by offset into a staging folder, rehashes the
 * written pack and records checksums in a receipt. It then moves staging into place and publishes
 * a pointer file last; on failure the finally block removes staging.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace Outbreak.Launcher;
public static partial class AssetExports {
 public const string ReferenceHeader="asset-reference.json";
 static void Require(bool value,string message){if(!value)throw new IOException(message);}
 /// <summary>
 /// Any game other than the two listed throws, so GameFolder and Snapshot also reject unsupported
 /// games.
 /// </summary>
 static string[] Archives(string game)=>game switch{"file1"=>["NETBIO00.DAT","NETBIO01.DAT","NETBIO02.DAT"],"file2"=>["NETBIO00.DAT","NETBIO01.DAT"],_=>throw new IOException("Original asset export supports File #1 and File #2.")};
 public static string GameFolder(string game,string? home=null){Archives(game);return Path.Combine(Path.GetFullPath(home??Settings.Home),"asset-exports",game);}
 /// <summary>
 /// Archives are compared by name, length and write ticks, so a rewrite that changes either is
 /// caught at the second snapshot without rehashing the archives.
 /// </summary>
 internal static List<AssetArchive> Snapshot(string data,string game)=>Archives(game).Select(name=>{var file=new FileInfo(Path.Combine(data,name));Require(file.Exists&&file.Length<=uint.MaxValue,"Missing or oversized asset archive: "+name);return new AssetArchive(name,file.Length,file.LastWriteTimeUtc.Ticks);}).ToList();
 /// <summary>
 /// Serialized with the shared Json options, so a different executable hash, archive size or write
 /// time gives a different identity folder.
 /// </summary>
 static string Identity(string game,string elf,List<AssetArchive> archives)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{game,elf,archives},Json)))).ToLowerInvariant();
 /// <summary>
 /// Appending a separator stops "C:\data2" counting as inside "C:\data"; case is ignored.
 /// </summary>
 static bool Within(string path,string parent)=>path.Equals(parent,StringComparison.OrdinalIgnoreCase)||path.StartsWith(Path.TrimEndingDirectorySeparator(parent)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
 static void RejectLink(string path){Require((File.GetAttributes(path)&FileAttributes.ReparsePoint)==0,"Original asset exports cannot use linked files or folders: "+path);}
 /// <summary>
 /// Each level below home is created and then checked for links, before any file is written into
 /// it.
 /// </summary>
 static void CreateManaged(string home,string game,string identity){var path=home;Directory.CreateDirectory(path);foreach(var part in new[]{"asset-exports",game,identity}){path=Path.Combine(path,part);Directory.CreateDirectory(path);RejectLink(path);}}
 public static Task<OriginalAssetExport> Ensure(ImportedDisc disc,string game,IProgress<ImportProgress>? progress=null,CancellationToken cancel=default,string? home=null)=>Task.Run(()=>{
  var data=Path.Combine(disc.Root,"data");var elf=DiscImport.ExpectedElf(game);
  cancel.ThrowIfCancellationRequested();progress?.Report(new(0,0,"Checking imported game files","Preparing original asset export"));
  // The whole executable is hashed and compared case-insensitively to the expected hex digest
  // before any export work starts.
  using(var stream=File.OpenRead(Path.Combine(data,GameDefinition.Find(game).ElfName)))Require(Convert.ToHexString(SHA256.HashData(stream)).Equals(elf,StringComparison.OrdinalIgnoreCase),"Original asset export needs the supported game's imported executable.");
  return Export(data,game,elf,progress,cancel,home);
 },cancel);
 internal static OriginalAssetExport Export(string data,string game,string elf,IProgress<ImportProgress>? progress,CancellationToken cancel,string? home,AssetIndex? suppliedIndex=null){
  // Trimming the trailing separator keeps the Within checks from treating "data\" and "data"
  // differently.
  data=Path.TrimEndingDirectorySeparator(Path.GetFullPath(data));home=Path.GetFullPath(home??Settings.Home);
  var archives=Snapshot(data,game);var identity=Identity(game,elf,archives);var parent=Path.Combine(GameFolder(game,home),identity);
  // Neither folder may contain the other.
  Require(!Within(parent,data)&&!Within(data,parent),"Keep original asset exports outside imported game data.");
  CreateManaged(home,game,identity);
  // FileShare.None makes a second export of the same identity fail to open the lock instead of
  // waiting; the lock is held until Export returns.
  using var singleLock=new FileStream(Path.Combine(parent,"single.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // Checked after the lock is taken, so an export finished by another call is reused rather than
  // repeated.
  var ready=Reuse(parent,game,elf,identity,"single",archives);
  if(ready!=null){progress?.Report(new(1,1,ready.Root,"Original assets already exported"));return ready;}
  cancel.ThrowIfCancellationRequested();
  progress?.Report(new(0,0,"Reading the game's asset index","Indexing original assets"));
  // A supplied index must describe the same game and exactly the current archive snapshot.
  var index=suppliedIndex??AssetPaks.Index(data,game,null,cancel);Require(index.Game==game&&index.Archives.SequenceEqual(archives),"Imported archives changed; retry the asset export.");
  // Sorting by archive and then offset makes reads within each archive move forward; path breaks
  // ties between entries at the same offset.
  var entries=index.Entries.Where(e=>!e.IsArchive).OrderBy(e=>e.Path.Split('/')[0],StringComparer.Ordinal).ThenBy(e=>e.Offset).ThenBy(e=>e.Path,StringComparer.Ordinal).ToList();
  int total=entries.Count;Require(total>0&&total<=200000,"No exportable native assets or too many entries.");
  long originalBytes=entries.Sum(e=>e.Size);
  // A supplied index counts only payload bytes; otherwise every file under the data folder is
  // counted.
  long inputBytes=suppliedIndex==null?Directory.EnumerateFiles(data,"*",SearchOption.AllDirectories).Sum(f=>new FileInfo(f).Length):originalBytes;
  // For 2 GiB of input and 10,000 entries: 2147483648 + 21474836 + 40960000 + 134217728 =
  // 2344136212 bytes, shown as 2.18 GB; checked arithmetic throws on overflow.
  long space=checked(inputBytes+inputBytes/100+(long)entries.Count*4096+128L*1024*1024);
  Require(new DriveInfo(Path.GetPathRoot(parent)!).AvailableFreeSpace>=space,$"Original asset export needs up to {space/1073741824.0:0.00} GB of free space. Game data is already imported.");
  // Staging sits inside parent, so the final Directory.Move stays within one folder and one
  // volume.
  var staging=Path.Combine(parent,".export-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
  // names records every file created in staging so cleanup deletes only those.
  var names=new List<string>();var streams=new Dictionary<string,FileStream>();
  var reportClock=System.Diagnostics.Stopwatch.StartNew();long done=0;
  // Reports at most once per 100 ms unless forced, so the byte loops below do not flood the
  // progress handler.
  void ReportProgress(string stage,string file,long completed,long size,bool force=false){if(force||reportClock.ElapsedMilliseconds>=100){progress?.Report(new(completed,size,file,stage));reportClock.Restart();}}
  try{foreach(var archive in archives)streams.Add(archive.File,File.OpenRead(Path.Combine(data,archive.File)));
   // ToDictionary throws on duplicate paths; FileName looks up each ancestor's display name here.
   var byPath=index.Entries.ToDictionary(e=>e.Path,StringComparer.Ordinal);
   // Every entry is put in group "assets", so exactly one pack, original-assets.pak, is written,
   // which the supplied-index-free verification below opens by name.
   var planned=new List<Planned>(entries.Count);foreach(var entry in entries){cancel.ThrowIfCancellationRequested();planned.Add(new(entry,FileName(entry,byPath),"assets"));}
   var packs=new List<(string file,List<OriginalAssetEntry> entries)>();var buffer=new byte[1024*1024];
   ReportProgress("Exporting original assets","Writing .pak files",0,originalBytes,true);
   foreach(var groupPack in planned.GroupBy(p=>p.Group).OrderBy(g=>g.Key,StringComparer.Ordinal)){
    var file="original-"+groupPack.Key+".pak";var temp=Path.Combine(staging,file);names.Add(temp);var exported=new List<OriginalAssetEntry>();
    using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write))using(var writer=new ZipArchive(output,ZipArchiveMode.Create)){
     // The first path segment is the archive file whose stream is read; the stream is positioned
     // at the entry's offset.
     foreach(var item in groupPack){cancel.ThrowIfCancellationRequested();var container=streams[item.Entry.Path.Split('/')[0]];container.Position=item.Entry.Offset;
      using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);using var dest=writer.CreateEntry(item.File,CompressionLevel.Fastest).Open();
      // Copies at most 1 MiB per pass; a zero read before Size bytes are copied means the archive
      // ends early.
      var left=item.Entry.Size;while(left>0){cancel.ThrowIfCancellationRequested();int read=container.Read(buffer,0,(int)Math.Min(buffer.Length,left));Require(read>0,"Truncated original asset: "+item.Entry.Path);dest.Write(buffer,0,read);hash.AppendData(buffer,0,read);left-=read;done+=read;ReportProgress("Exporting original assets",file+" · "+item.Entry.Name,done,originalBytes,false);}
      exported.Add(new(item.Entry.Path,item.File,item.Entry.Name,item.Entry.Size,Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(),item.Entry.Offset));
     }
     // The strings reference is only named when the executable string references are written
     // below.
     WriteJson(writer,ReferenceHeader,new{format=1,kind="original-assets",game,elf,grouping="single",group=groupPack.Key,assets="assets.json",strings=suppliedIndex==null?"executable-strings/string-reference.json":null});
     WriteJson(writer,"assets.json",new{format=1,complete=true,game,elf,entries=exported});
     if(suppliedIndex==null){progress?.Report(new(0,0,"Extracting executable string references","Exporting original assets"));
      ElfStringReferences.Write(writer,Path.Combine(data,GameDefinition.Find(game).ElfName),game,cancel);
      GamePaks.Write(writer,data,game,exported,progress,cancel);
     }
    }
    packs.Add((file,exported));
   }
   done=0;ReportProgress("Verifying original asset packs","Checking exported files",0,originalBytes,true);
   foreach(var pack in packs){using var zip=ZipFile.OpenRead(Path.Combine(staging,pack.file));
    // The extra two entries are the reference header and assets.json.
    Require(zip.Entries.Count>=pack.entries.Count+2,"Incomplete original asset pack.");
    foreach(var item in pack.entries){cancel.ThrowIfCancellationRequested();var rec=zip.GetEntry(item.File);Require(rec!=null&&rec.Length==item.Bytes,"Exported asset size differs: "+item.Path);
     // Reading stops with an error as soon as an entry exceeds its recorded size.
     using var source=rec!.Open();using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);int read;long seen=0;while((read=source.Read(buffer,0,buffer.Length))>0){cancel.ThrowIfCancellationRequested();seen+=read;Require(seen<=item.Bytes,"Exported asset exceeds its declared size.");hash.AppendData(buffer,0,read);done+=read;ReportProgress("Verifying original asset packs",pack.file+" · "+item.Name,done,originalBytes,false);}
     Require(seen==item.Bytes&&Convert.ToHexString(hash.GetHashAndReset()).Equals(item.Sha256,StringComparison.OrdinalIgnoreCase),"Exported asset hash differs: "+item.Path);
    }
   }
   if(suppliedIndex==null){using var original=ZipFile.OpenRead(Path.Combine(staging,"original-assets.pak"));
    GamePaks.Verify(original,game,progress,cancel);
    ElfStringReferences.Verify(original,Path.Combine(data,GameDefinition.Find(game).ElfName),game,cancel);
   }
   // Packs hold more than their payloads, so the checksum stage measures
   // its total from the files on disk.
   long finalBytes=packs.Sum(p=>new FileInfo(Path.Combine(staging,p.file)).Length);
   done=0;ReportProgress("Checking export files","Recording pack checksums",0,finalBytes,true);
   var finalPacks=new List<OriginalAssetPack>();
   foreach(var pack in packs){var file=new FileInfo(Path.Combine(staging,pack.file));using var source=file.OpenRead();using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);int read;while((read=source.Read(buffer,0,buffer.Length))>0){cancel.ThrowIfCancellationRequested();hash.AppendData(buffer,0,read);done+=read;ReportProgress("Checking export files",pack.file,done,finalBytes,false);}
    // Each pack record holds entry count, payload bytes, file length, write ticks and the SHA-256
    // of the whole pack file.
    finalPacks.Add(new(pack.file,pack.entries.Count,pack.entries.Sum(e=>e.Bytes),file.Length,file.LastWriteTimeUtc.Ticks,Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()));}
   // Taken again so archives rewritten during the export are not recorded as its source.
   Require(Snapshot(data,game).SequenceEqual(archives),"Imported archives changed during export; retry.");
   cancel.ThrowIfCancellationRequested();
   var receiptPath=Path.Combine(staging,"export.json");names.Add(receiptPath);File.WriteAllText(receiptPath,JsonSerializer.Serialize(new Receipt(5,game,elf,identity,"single",archives,finalPacks),Json));
   // An existing folder is never overwritten; the new name gets a UTC timestamp and eight hex
   // characters.
   var folderName="single";if(Directory.Exists(Path.Combine(parent,folderName)))folderName+="-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8];
   var final=Path.Combine(parent,folderName);
   // After the move staging no longer exists, so the finally cleanup skips it.
   Directory.Move(staging,final);
   // Publish the manifest atomically only after the content directory is
   // complete. If this write is interrupted, the old pointer remains and no
   // half-filled export can replace player files.
   var pointer=Path.Combine(parent,"single.json");var pointerTemp=pointer+"."+Guid.NewGuid().ToString("N")+".tmp";
   // File.Move with overwrite replaces single.json in one step.
   try{File.WriteAllText(pointerTemp,JsonSerializer.Serialize(new Pointer(1,folderName),Json));File.Move(pointerTemp,pointer,true);}
   finally{if(File.Exists(pointerTemp))File.Delete(pointerTemp);}
   ReportProgress("Original assets exported",final,1,1,true);
   return new(final,total,originalBytes,false);
  }finally{foreach(var s in streams.Values)s.Dispose();
   // Cleanup runs only while staging is a plain folder directly under parent, deletes only
   // recorded files, and the non-recursive delete fails quietly if anything else remains.
   if(Directory.Exists(staging)&&Path.GetDirectoryName(Path.GetFullPath(staging))==Path.GetFullPath(parent)&&(File.GetAttributes(staging)&FileAttributes.ReparsePoint)==0){foreach(var file in names)if(Path.GetDirectoryName(Path.GetFullPath(file))==Path.GetFullPath(staging))try{File.Delete(file);}catch(IOException){}try{Directory.Delete(staging);}catch(IOException){}}}
 }
 /// <summary>
 /// Also used for identity hashing, so changing these options changes every identity and export
 /// folder.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,WriteIndented=true};
 /// <summary>
 /// Written into the export as export.json with format 5.
 /// </summary>
 sealed record Receipt(int Format,string Game,string ElfSha256,string Identity,string Grouping,List<AssetArchive> Archives,List<OriginalAssetPack> Packs);
 /// <summary>
 /// Names the folder under parent that single.json currently publishes.
 /// </summary>
 sealed record Pointer(int Format,string Folder);
 /// <summary>
 /// Writes UTF-8 without a byte order mark.
 /// </summary>
 static void WriteJson(ZipArchive zip,string file,object value){using var writer=new StreamWriter(zip.CreateEntry(file,CompressionLevel.Fastest).Open(),new UTF8Encoding(false));writer.Write(JsonSerializer.Serialize(value,Json));}
 sealed record Planned(AssetIndexEntry Entry,string File,string Group);
 /// <summary>
 /// Each later segment must parse as a number; "NETBIO00.DAT/3/12" becomes
 /// "NETBIO00.DAT/00003_Name/00012_Name", with names sanitized, trimmed of dots and spaces, cut to
 /// 80 characters, and "00003.bin" when nothing is left.
 /// </summary>
 static string FileName(AssetIndexEntry leaf,Dictionary<string,AssetIndexEntry> index){var parts=leaf.Path.Split('/');var current=parts[0];var file=parts[0];foreach(var part in parts.Skip(1)){current+="/"+part;var name=Regex.Replace(index[current].Name,"[^A-Za-z0-9_.-]","_").Trim('.',' ');if(name.Length>80)name=name[..80];file+="/"+uint.Parse(part).ToString("D5")+(name.Length==0?".bin":"_"+name);}return file;}
}
