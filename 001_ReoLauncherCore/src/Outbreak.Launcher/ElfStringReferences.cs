using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Outbreak.Launcher;
/// <summary>A string of the original executable: its address, the bytes it may fill (terminator included) and its text.</summary>
internal sealed record ElfString(uint Address,int Capacity,string Text);
/// <summary>The original executable's string catalogue, kept in the original asset pack for asset-pack authors.</summary>
public static class ElfStringReferences {
 internal const string Entry="executable-strings/string-reference.json";
 static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,WriteIndented=true};
 sealed record Reference(int Format,string Game,string ElfSha256,List<ElfString> Strings);
 static void Require(bool value,string message){if(!value)throw new IOException(message);}
 public static void Write(ZipArchive writer,string elfPath,string game,CancellationToken cancel){using var stream=writer.CreateEntry(Entry,CompressionLevel.Fastest).Open();stream.Write(Build(elfPath,game,cancel));}
 public static void Verify(ZipArchive archive,string elfPath,string game,CancellationToken cancel){
  // Entries over 64 MiB are refused before being read into memory.
  var entry=archive.GetEntry(Entry);Require(entry!=null&&entry.Length<=64L*1024*1024,"The asset pack has no executable string reference.");
  using var stream=entry!.Open();using var copy=new MemoryStream();stream.CopyTo(copy);
  // A byte-for-byte compare with freshly built JSON, so any change in the ELF or in serializer
  // output fails.
  Require(copy.ToArray().AsSpan().SequenceEqual(Build(elfPath,game,cancel)),"The executable string reference does not match the imported executable.");
 }
 static byte[] Build(string elfPath,string game,CancellationToken cancel){using var stream=File.OpenRead(elfPath);return JsonSerializer.SerializeToUtf8Bytes(new Reference(1,game,Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),Read(elfPath,cancel)),Json);}
 // NUL-terminated runs of at least four printable ASCII characters in the loaded, non-executable sections (.rodata, .data);
 // a string may also fill the zero padding after it up to the next word.
 internal static List<ElfString> Read(string elfPath,CancellationToken cancel){
  var b=File.ReadAllBytes(elfPath);int I(int at)=>at>=0&&at<=b.Length-4?BitConverter.ToInt32(b,at):throw new IOException("The game executable is truncated.");
  // 52 is the ELF32 header size; byte 4 = 1 is 32-bit and byte 5 = 1 is little-endian.
  Require(b.Length>=52&&b.AsSpan(0,4).SequenceEqual("\x7fELF"u8)&&b[4]==1&&b[5]==1,"The game executable is not a 32-bit little-endian ELF.");
  // Section header table offset at 0x20, entry size at 0x2E, entry count at 0x30.
  int table=I(0x20),size=BitConverter.ToUInt16(b,0x2E),count=BitConverter.ToUInt16(b,0x30);var result=new List<ElfString>();
  // The long multiply keeps size × count from overflowing.
  Require(count==0||table>=52&&size>=40&&table<=b.Length-(long)size*count,"The game executable's section table is invalid.");
  for(int s=0;s<count;s++){cancel.ThrowIfCancellationRequested();int h=table+s*size,type=I(h+4),flags=I(h+8),offset=I(h+16),length=I(h+20);uint address=(uint)I(h+12);
   // Keeps only type 1 (PROGBITS) sections that are allocated (flag 2) and not executable (flag
   // 4).
   if(type!=1||(flags&2)==0||(flags&4)!=0)continue;
   Require(offset>=0&&length>=0&&offset<=b.Length-length,"The game executable's sections are invalid.");
   for(int at=offset,end=offset+length;at<end;){int start=at;while(at<end&&b[at] is >=0x20 and <0x7F or (byte)'\n' or (byte)'\t')at++;
    // Skips runs that are empty, unterminated at the section end, shorter than four, or that
    // follow a non-zero byte.
    if(at==start||at==end||b[at]!=0||at-start<4||start>offset&&b[start-1]!=0){at++;continue;}
    // Capacity runs to the next 4-byte-aligned address. "ABCD" at 0x100 has its NUL at 0x104 and
    // zero fill up to 0x108, giving capacity 8.
    int stop=at+1;while(stop<end&&b[stop]==0&&((address+stop-offset)&3)!=0)stop++;
    result.Add(new(address+(uint)(start-offset),stop-start,Encoding.ASCII.GetString(b,start,at-start)));at=stop;}
  }
  return result;
 }
}
