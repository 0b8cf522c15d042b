/*
 * Reads object model banks made of TEX, AMO and AHI sections, merges the banks of several
 * scenarios into one bank with the chosen scenario's models first, and writes the result in the
 * same layout. Parse splits a bank into textures, chunk lists, roots and per-node tags. Merge
 * chooses the roots each bank contributes, renumbers nodes, meshes, materials, texture references
 * and textures into shared index spaces, drops unused entries and enforces capacity limits.
 * PreparedBanks pairs each bank with its object material table to predict counts, build the merged
 * bank and a matching material table, and derive a per-type availability table. BuildMaterials
 * reparses the bytes that Build returned.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Outbreak.Launcher;

internal static class GlobalItemModels{
	internal sealed class PreparedBanks{
		/// <summary>
		/// Maps each ammo type to the box type whose model and material stand in for it when it has
		/// none of its own, for example 203 falls back to 200.
		/// </summary>
		static readonly Dictionary<ushort,ushort> AmmoBoxes=new(){{201,200},{203,200},{209,200},{210,200},{251,250}};
		sealed record MatEntry(ushort Type,byte Root,byte[] Aux);
		sealed record MatBank(byte[] Header,List<MatEntry> Entries);
		readonly Dictionary<int,Bank> banks;
		readonly Dictionary<int,MatBank> mats;
		/// <summary>
		/// Both dictionaries are keyed by scenario number, and each material table needs a bank
		/// under the same key, because binding roots are checked against that bank's root count.
		/// </summary>
		internal PreparedBanks(Dictionary<int,byte[]> sources,Dictionary<int,byte[]> materials){banks=sources.ToDictionary(p=>p.Key,p=>Parse(p.Value));mats=materials.ToDictionary(p=>p.Key,p=>ParseMat(p.Value,banks[p.Key].Roots.Count));}
		/// <summary>
		/// The requested scenario's bank comes first so that Merge keeps all of its roots, followed
		/// by the others in dictionary order.
		/// </summary>
		IEnumerable<Bank> Ordered(int scenario)=>new[]{banks[scenario]}.Concat(banks.Where(p=>p.Key!=scenario).Select(p=>p.Value));
		/// <summary>
		/// The table is a 16-byte header whose first word is the entry count, then 8-byte entries:
		/// type (u16), root index (byte), record count (byte) and an offset to that many 32-byte
		/// records.
		/// </summary>
		static MatBank ParseMat(byte[] data,int roots){
			uint n=U(data);
			if(n>96||data.Length<16+n*8)throw new IOException("Invalid object material table.");
			List<MatEntry> entries=[];
			HashSet<ushort> seen=[];
			for(int i=0;i<n;i++){
				int at=16+i*8;
				ushort type=BitConverter.ToUInt16(data,at);
				byte root=data[at+2],count=data[at+3];
				// Rejects bindings to a root the bank lacks, more than four records, or a type
				// listed twice.
				if(root>=roots||count>4||!seen.Add(type))throw new IOException("Invalid object material binding.");
				int offset=checked((int)U(data,at+4));entries.Add(new(type,root,Slice(data,offset,count*32)));
			}
			return new(Slice(data,0,16),entries);
		}
		(Bank model,MatEntry material)?Find(int scenario,ushort type){
			// Looks for the type's binding in the requested scenario first, then in the other
			// scenarios. An ammo type with no binding of its own falls back to its box, so Find
			// for 201 can return the entry of type 200.
			foreach(int s in new[]{scenario}.Concat(banks.Keys.Where(k=>k!=scenario))){
				var e=mats[s].Entries.FirstOrDefault(e=>e.Type==type);if(e is not null)return (banks[s],e);
			}
			return AmmoBoxes.TryGetValue(type,out var box)?Find(scenario,box):null;
		}
		/// <summary>
		/// Every type that any material table binds, plus the ammo types, which resolve through
		/// their boxes.
		/// </summary>
		internal HashSet<ushort> Types=>[.. mats.Values.SelectMany(m=>m.Entries.Select(e=>e.Type)),.. AmmoBoxes.Keys];
		/// <summary>
		/// Turns object types into the tags of the roots their bindings point at, because Merge
		/// filters by root tag. Types that Find cannot resolve are dropped.
		/// </summary>
		HashSet<ushort> Canonical(int scenario,HashSet<ushort> allowed)=>allowed.Select(t=>Find(scenario,t)).Where(p=>p.HasValue).Select(p=>(ushort)p!.Value.model.Tags[p.Value.model.Roots[p.Value.material.Root]]).ToHashSet();
		/// <summary>
		/// Predicts the size of the table BuildMaterials writes: the scenario's own entries plus
		/// each allowed type it lacks that another scenario or a box can supply.
		/// </summary>
		internal int MaterialCount(int scenario,HashSet<ushort> allowed)=>mats[scenario].Entries.Count+allowed.Count(t=>!mats[scenario].Entries.Any(e=>e.Type==t)&&Find(scenario,t)is not null);
		internal int RootCount(int scenario,HashSet<ushort> allowed){
			allowed=Canonical(scenario,allowed);HashSet<uint> seen=[];int n=0;
			foreach(var bank in Ordered(scenario)){
				// Applies the same selection rule as Merge (all roots of the first bank, then
				// unseen tags below 600 that are allowed) but leaves out the synthetic ammo-box
				// banks.
				bool first=n==0;var wanted=bank.Roots.Select(r=>bank.Tags[r]).Where(t=>first||(t<600&&!seen.Contains(t)&&allowed.Contains((ushort)t))).ToHashSet();
				n+=bank.Roots.Count(r=>wanted.Contains(bank.Tags[r]));seen.UnionWith(wanted);
			}
			return n;
		}
		internal byte[] Build(int scenario,HashSet<ushort> allowed)=>Merge([.. Ordered(scenario)],Canonical(scenario,allowed));
		internal byte[] BuildMaterials(int scenario,HashSet<ushort> allowed,byte[] merged){
			// The scenario's entries are reused with their root indices unchanged. This holds
			// because its bank is merged first with all roots kept in their original order.
			var model=Parse(merged);var source=mats[scenario];var list=new List<MatEntry>(source.Entries);
			foreach(ushort type in allowed.Order()){
				if(list.Any(e=>e.Type==type)||Find(scenario,type)is not {} game)continue;
				// The tag of the root that the found binding names. The merged bank is then
				// searched for a root with that tag.
				uint tag=game.model.Tags[game.model.Roots[game.material.Root]];
				// Index 96 or above could not be read back by ParseMat.
				int i=model.Roots.FindIndex(r=>model.Tags[r]==tag);if(i<0||i>=96)throw new IOException("Object material binding has no merged model.");
				list.Add(new(type,(byte)i,game.material.Aux));
			}
			if(list.Count>96)throw new IOException("Object material table exceeds native capacity.");
			using MemoryStream m=new();using BinaryWriter w=new(m);w.Write(source.Header);w.Write(new byte[list.Count*8]);
			// Each entry's records are appended at the stream's end. The writer then seeks back to
			// fill that entry's 8-byte slot and returns to the end. An entry with no records gets
			// offset 0.
			for(int i=0;i<list.Count;i++){var e=list[i];uint p=(uint)m.Position;w.Write(e.Aux);long a=m.Position;m.Position=16+i*8;w.Write(e.Type);w.Write(e.Root);w.Write((byte)(e.Aux.Length/32));w.Write(e.Aux.Length==0?0u:p);m.Position=a;}
			// Overwrites the header's first word with the new entry count.
			m.Position=0;w.Write(list.Count);return m.ToArray();
		}
		/// <summary>
		/// Builds 608 bytes: an 8-byte tag, then one flag byte for each type 0–599, set to 1 when
		/// the table binds that type. Root indices are only checked against 96 here.
		/// </summary>
		internal byte[] Availability(byte[] materials){var loaded=ParseMat(materials,96);byte[] a=new byte[608];Encoding.ASCII.GetBytes("RGIF1\0\0\0").CopyTo(a,0);foreach(var e in loaded.Entries)if(e.Type<600)a[8+e.Type]=1;return a;}
	}
	/// <summary>
	/// Textures hold each texture's bytes including its leading size word. Nodes is keyed by the
	/// node id stored at offset 12, and Tags holds each node's tag word from offset 80.
	/// </summary>
	sealed record Bank(uint RootKind,List<byte[]> Textures,List<byte[]> Amo,List<uint> Roots,Dictionary<uint,byte[]> Nodes,Dictionary<uint,uint> Tags);
	/// <summary>
	/// Records what one bank contributes to a merge: the tags kept, the node ids kept, and the
	/// meshes kept together with their root positions.
	/// </summary>
	sealed record Plan(Bank Bank,HashSet<uint> Wanted,List<uint> Selected,List<(uint Root,byte[] Mesh)> Meshes);
	static uint U(byte[] data,int at=0){
		if(at<0||at>data.Length-4)throw new IOException("Incomplete object model.");
		return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
	}
	static void Put(byte[] data,int at,uint value)=>BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at),value);
	static byte[] Slice(byte[] data,int at,int length){
		if(at<0||length<0||at>data.Length-length)throw new IOException("Invalid object-model range.");
		return data.AsSpan(at,length).ToArray();
	}
	/// <summary>
	/// A chunk has a 12-byte header of type, count and total size in bytes, and its children follow
	/// back to back. A size below 12 is rejected, since it would stop the loop from advancing.
	/// </summary>
	static List<byte[]> Children(byte[] data){
		List<byte[]> children=[];
		for(int at=12;at<data.Length;){
			int size=checked((int)U(data,at+8));
			if(size<12)throw new IOException("Invalid model chunk.");
			children.Add(Slice(data,at,size));at=checked(at+size);
		}
		return children;
	}
	/// <summary>
	/// Writes the header with size 0 first, then patches the size at offset 8 once the whole chunk
	/// is known.
	/// </summary>
	static byte[] Chunk(uint type,uint count,IEnumerable<byte[]> entries){
		using MemoryStream m=new();using BinaryWriter w=new(m);w.Write(type);w.Write(count);w.Write(0u);
		foreach(var e in entries)w.Write(e);var b=m.ToArray();Put(b,8,(uint)b.Length);return b;
	}
	static byte[] Words(IEnumerable<uint> values){using MemoryStream m=new();using BinaryWriter w=new(m);foreach(uint v in values)w.Write(v);return m.ToArray();}
	/// <summary>
	/// The header holds 16-byte section entries (tag, offset, length, count). Only the first
	/// entry's tag is checked, and the AMO and AHI sections are located through the second and
	/// third entries.
	/// </summary>
	static Bank Parse(byte[] data){
		if(!data.AsSpan(0,4).SequenceEqual("TEX\0"u8))throw new IOException("Object bank lacks textures.");
		List<byte[]> tex=[];int at=checked((int)U(data,4));uint n=U(data,12);if(n>128)throw new IOException("Too many object textures.");
		// Each texture's first word counts the bytes that follow it, so 4 is added to take in the
		// word itself.
		for(uint i=0;i<n;i++){int size=checked((int)U(data,at)+4);tex.Add(Slice(data,at,size));at=checked(at+size);}
		var amo=Children(checked(Slice(data,(int)U(data,20),(int)U(data,24))));
		var ahi=Children(checked(Slice(data,(int)U(data,36),(int)U(data,40))));
		// The first AHI child lists the root node ids. Its type must be 0 or 0x80000000 and its
		// count at most 100. Every later child is a node.
		uint root=U(ahi[0],0);if((root!=0&&root!=0x80000000)||U(ahi[0],4)>100)throw new IOException("Unsupported object hierarchy.");
		var roots=Enumerable.Range(0,(int)U(ahi[0],4)).Select(i=>U(ahi[0],12+i*4)).ToList();
		var nodes=ahi.Skip(1).ToDictionary(n=>U(n,12));var tags=nodes.ToDictionary(n=>n.Key,n=>U(n.Value,80));
		if(roots.Any(r=>!nodes.ContainsKey(r)))throw new IOException("Missing model root.");
		return new Bank(root,tex,amo,roots,nodes,tags);
	}
	/// <summary>
	/// Collects the words inside every chunk of the given type, descending only through container
	/// types 1, 2, 4, 5, 9 and 10.
	/// </summary>
	static IEnumerable<uint> References(byte[] data,uint kind){
		uint type=U(data);
		if(type==kind){for(int i=0;i<U(data,4);i++)yield return U(data,12+i*4);yield break;}
		if(type is 1 or 2 or 4 or 5 or 9 or 10)foreach(var child in Children(data))foreach(var result in References(child,kind))yield return result;
	}
	/// <summary>
	/// Rebuilds containers through Chunk so their sizes stay correct. Only the index words of
	/// 0x50000 chunks are rewritten, and the source array is never modified.
	/// </summary>
	static byte[] PatchMesh(byte[] source,Func<uint,uint> materialMap){
		var data=(byte[])source.Clone();uint type=U(data);
		if(type==0x50000){for(int i=0;i<U(data,4);i++){uint old=U(data,12+i*4);Put(data,12+i*4,materialMap(old));}return data;}
		if(type is 1 or 2 or 4 or 5 or 9 or 10)return Chunk(type,U(data,4),Children(data).Select(c=>PatchMesh(c,materialMap)));
		return data;
	}
	/// <summary>
	/// Makes a one-root bank for each ammo type that no bank provides. It copies the box's mesh and
	/// nodes and retags the nodes with the ammo type.
	/// </summary>
	static IEnumerable<Bank> AmmoBoxModels(List<Bank> banks){
		var available=banks.SelectMany(b=>b.Roots.Select(r=>b.Tags[r])).ToHashSet();
		var boxes=new[]{(201u,200u),(203u,200u),(209u,200u),(210u,200u),(251u,250u)};
		foreach(var (type,box) in boxes){ if(available.Contains(type))continue;
			var source=banks.First(b=>b.Roots.Any(r=>b.Tags[r]==box));int boxRoot=source.Roots.FindIndex(r=>source.Tags[r]==box);
			var sourceMesh=Children(source.Amo.Single(c=>U(c,0)==2))[boxRoot];
			// The copied bank holds only one mesh, so a node pointing at the box's mesh position
			// is redirected to mesh 0.
			var nodes=source.Nodes.Where(p=>source.Tags[p.Key]==box).ToDictionary(p=>p.Key,p=>{var n=(byte[])p.Value.Clone();Put(n,80,type);if(U(n,76)==(uint)boxRoot)Put(n,76,0);return n;});
			var amo=source.Amo.Select(c=>U(c,0)==2?Chunk(2,1,[sourceMesh]):c).ToList();
			yield return new Bank(source.RootKind,source.Textures,amo,[source.Roots[boxRoot]],nodes,nodes.Keys.ToDictionary(i=>i,_=>type));
		}
	}
	/// <summary>
	/// Builds one archive from the banks in order. Only the first bank's roots are all kept; each
	/// later bank adds only tags below 600 that are not yet taken and, when allowed is given, are
	/// listed in it.
	/// </summary>
	static byte[] Merge(List<Bank> ordered,HashSet<ushort>? allowed=null){
		List<Plan> plans=[];var seen=new HashSet<uint>();
		foreach(var bank in ordered.Concat(AmmoBoxModels(ordered))){
			bool first=plans.Count==0;
			var wanted=bank.Roots.Select(r=>bank.Tags[r]).Where(t=>first||(t<600&&!seen.Contains(t)&&(allowed is null||allowed.Contains((ushort)t)))).ToHashSet();
			if(wanted.Count==0)continue;
			// The type-2 chunk holds one mesh per root, in root order, so a mesh's position is
			// also its root's position.
			var amo=Children(bank.Amo.Single(c=>U(c,0)==2));if(amo.Count!=bank.Roots.Count)throw new IOException("Object meshes and roots differ.");
			var metas=amo.Select((mesh,index)=>((uint)index,mesh)).Where(m=>wanted.Contains(bank.Tags[bank.Roots[(int)m.Item1]])).ToList();
			var selected=bank.Nodes.Keys.Where(i=>wanted.Contains(bank.Tags[i])).ToList();
			plans.Add(new(bank,wanted,selected,metas));seen.UnionWith(wanted);
		}
		List<byte[]> textures=[],meshesOut=[],materials=[],textureRefs=[];List<uint> roots=[];SortedDictionary<uint,byte[]> nodesOut=[];Dictionary<string,uint> hashes=[];
		uint slot=0;
		foreach(Plan plan in plans){
			// Nodes get consecutive global slots in plan order. Within a bank they follow Nodes'
			// key order, and references to them are remapped through nodeMap.
			var bank=plan.Bank;Dictionary<uint,uint> nodeMap=[];foreach(uint id in plan.Selected)nodeMap.Add(id,slot++);
			Dictionary<uint,uint> texMap=[];
			for(int i=0;i<bank.Textures.Count;i++){
				var hash=Convert.ToHexString(SHA256.HashData(bank.Textures[i]));
				// Identical textures from different banks are stored once, matched by SHA-256 of
				// their bytes.
				if(!hashes.TryGetValue(hash,out var idx)){hashes.Add(hash,idx=(uint)textures.Count);textures.Add(bank.Textures[i]);}
				texMap.Add((uint)i,idx);
			}
			// Every material and texture reference of the bank is appended. The bases shift this
			// bank's indices past those of earlier banks, and entries that end up unused are
			// pruned afterwards.
			int materialBase=materials.Count,textureBase=textureRefs.Count;
			var meshMap=plan.Meshes.Select((m,i)=>(m.Root,(uint)(meshesOut.Count+i))).ToDictionary(m=>m.Root,m=>m.Item2);
			foreach(var (_,mesh) in plan.Meshes)meshesOut.Add(PatchMesh(mesh,old=>checked(old+(uint)materialBase)));
			foreach(var material in Children(bank.Amo.Single(c=>U(c,0)==9))){
				// Offset 64 holds the number of texture-reference indices stored from offset 268.
				var m=(byte[])material.Clone();uint count=U(m,64);if(count>32)throw new IOException("Too many material texture references.");
				for(int i=0;i<count;i++)Put(m,268+i*4,checked(U(m,268+i*4)+(uint)textureBase));materials.Add(m);
			}
			foreach(var texRef in Children(bank.Amo.Single(c=>U(c,0)==10))){var t=(byte[])texRef.Clone();Put(t,12,texMap[U(t,12)]);textureRefs.Add(t);}
			// Link fields at 12, 16, 20 and 24 and the mesh field at 76 are remapped unless they
			// hold 0xffffffff. The mesh field holds a root position and is looked up through
			// meshMap.
			foreach(uint old in plan.Selected){var n=(byte[])bank.Nodes[old].Clone();foreach(int off in new[]{12,16,20,24})if(U(n,off)!=0xffffffff)Put(n,off,nodeMap[U(n,off)]);if(U(n,76)!=0xffffffff)Put(n,76,meshMap[U(n,76)]);nodesOut.Add(nodeMap[old],n);}
			roots.AddRange(bank.Roots.Where(r=>plan.Wanted.Contains(bank.Tags[r])).Select(r=>nodeMap[r]));
		}
		// Compaction runs in three stages: keep materials that meshes reference, then texture
		// references that the kept materials use, then textures that the kept references name.
		// Each survivor is renumbered in ascending order of its old index.
		var usedMats=meshesOut.SelectMany(m=>References(m,0x50000)).Distinct().Order().ToList();
		var materialMap=usedMats.Select((old,index)=>(old,(uint)index)).ToDictionary(p=>p.old,p=>p.Item2);
		materials=usedMats.Select(i=>materials[checked((int)i)]).ToList();
		var usedRefs=materials.SelectMany(m=>Enumerable.Range(0,checked((int)U(m,64))).Select(i=>U(m,268+i*4))).Distinct().Order().ToList();
		var refMap=usedRefs.Select((old,index)=>(old,(uint)index)).ToDictionary(p=>p.old,p=>p.Item2);
		textureRefs=usedRefs.Select(i=>textureRefs[checked((int)i)]).ToList();
		var usedTextures=textureRefs.Select(t=>U(t,12)).Distinct().Order().ToList();
		var textureMap=usedTextures.Select((old,index)=>(old,(uint)index)).ToDictionary(p=>p.old,p=>p.Item2);
		textures=usedTextures.Select(i=>textures[checked((int)i)]).ToList();
		meshesOut=meshesOut.Select(m=>PatchMesh(m,old=>materialMap[old])).ToList();
		foreach(var material in materials)for(int i=0;i<U(material,64);i++)Put(material,268+i*4,refMap[U(material,268+i*4)]);
		foreach(var texRef in textureRefs)Put(texRef,12,textureMap[U(texRef,12)]);
		// Besides the count limits, each root's node span (up to the next root, or up to the end)
		// may be at most 6. For roots [0,4,11] and 14 nodes the spans are 4, 7 and 3, so this
		// fails. The uint cast also turns a descending root order into a failure.
		if(roots.Count>96||textures.Count>32||nodesOut.Count>=1024||meshesOut.Count!=roots.Count||roots.Where((root,index)=>(uint)((index+1<roots.Count?(int)roots[index+1]:nodesOut.Count)-(int)root)>6).Any())
			throw new IOException($"Global object bank exceeds native capacity (roots={roots.Count}, textures={textures.Count}, nodes={nodesOut.Count}, meshes={meshesOut.Count}).");
		// The 0x20000 chunk is taken unchanged from the first bank.
		var objpData=ordered[0].Amo.Single(c=>U(c,0)==0x20000);
		var amoData=Chunk(1,4,[objpData,Chunk(2,(uint)meshesOut.Count,meshesOut),Chunk(9,(uint)materials.Count,materials),Chunk(10,(uint)textureRefs.Count,textureRefs)]);
		// The root-list chunk is written first with the first bank's root kind, followed by the
		// nodes in slot order. The count covers the nodes plus the root list.
		var ahiData=Chunk(3u<<30,(uint)(nodesOut.Count+1),[Chunk(ordered[0].RootKind,(uint)roots.Count,[Words(roots)]),.. nodesOut.Values]);
		using MemoryStream archive=new();archive.Write(new byte[64]);
		// The first 64 bytes reserve the section table. Only TEX records a count, and each section
		// starts on a 64-byte boundary.
		var sections=new[]{("TEX\0",textures.SelectMany(b=>b).ToArray(),(uint)textures.Count),("AMO\0",amoData,0u),("AHI\0",ahiData,0u)};
		for(int i=0;i<sections.Length;i++){while(archive.Length%64!=0)archive.WriteByte(0);var (tag,data,count)=sections[i];long off=archive.Position;archive.Write(data);long next=archive.Position;archive.Position=i*16;using BinaryWriter hw=new(archive,Encoding.ASCII,true);hw.Write(Encoding.ASCII.GetBytes(tag));hw.Write((uint)off);hw.Write(data.Length);hw.Write(count);archive.Position=next;}
		while(archive.Length%64!=0)archive.WriteByte(0);if(archive.Length>2097152)throw new IOException("Global object bank exceeds the native read buffer.");
		return archive.ToArray();
	}
	/// <summary>
	/// Writes one merged bank per scenario into the logs folder, each with that scenario's bank
	/// first. allowed is applied to root tags directly.
	/// </summary>
	internal static void Prepare(Dictionary<int,byte[]> sources,string logs,HashSet<ushort>? allowed=null){
		var banks=sources.ToDictionary(p=>p.Key,p=>Parse(p.Value));var outDir=Path.Combine(logs,"global-models");Directory.CreateDirectory(outDir);
		foreach(var (number,bank) in banks)File.WriteAllBytes(Path.Combine(outDir,$"OBJS{number:00}.NBD"),Merge([bank,.. banks.Where(p=>p.Key!=number).Select(p=>p.Value)],allowed));
	}
}
