/*
 * Decides whether the export already published for a grouping can be used again instead of
 * exporting anew. It follows the pointer file next to the exports to one folder, compares that
 * folder's receipt with the current game, executable hash, identity, grouping and archive list,
 * then checks each recorded pack file on disk. Any mismatch, or an I/O, JSON, access or argument
 * error, gives null.
 */
using System.Text.Json;
namespace Outbreak.Launcher;
public static partial class AssetExports {
 // The published export of this grouping, when its pointer, receipt and pack files still match what would be exported now.
 static OriginalAssetExport? Reuse(string parent,string game,string elf,string identity,string grouping,List<AssetArchive> archives){
  try{
   var pointer=JsonSerializer.Deserialize<Pointer>(File.ReadAllText(Path.Combine(parent,grouping+".json")),Json);
   // The folder must be a bare name with no directory part, and must begin with the grouping name.
   if(pointer is not{Format:1}||pointer.Folder is null||Path.GetFileName(pointer.Folder)!=pointer.Folder||!pointer.Folder.StartsWith(grouping,StringComparison.Ordinal))return null;
   var root=Path.Combine(parent,pointer.Folder);RejectLink(root);
   var receipt=JsonSerializer.Deserialize<Receipt>(File.ReadAllText(Path.Combine(root,"export.json")),Json);
   // SequenceEqual compares the archive lists element by element, so a different order is a
   // mismatch.
   if(receipt is not{Format:5}||receipt.Game!=game||receipt.ElfSha256!=elf||receipt.Identity!=identity||receipt.Grouping!=grouping||receipt.Archives is null||!receipt.Archives.SequenceEqual(archives)||receipt.Packs is not{Count:>0})return null;
   foreach(var pack in receipt.Packs){var file=new FileInfo(Path.Combine(root,pack.File));
    // A pack whose length or last-write ticks differ from the receipt counts as rewritten, so the
    // whole export is refused.
    if(Path.GetFileName(pack.File)!=pack.File||!file.Exists||file.Length!=pack.Bytes||file.LastWriteTimeUtc.Ticks!=pack.WriteTicks)return null;RejectLink(file.FullName);}
   return new(root,receipt.Packs.Sum(p=>p.Entries),receipt.Packs.Sum(p=>p.PayloadBytes),true);
  }catch(Exception ex)when(ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException){return null;}
 }
}
