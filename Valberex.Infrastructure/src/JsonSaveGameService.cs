/*
 * Persists one PlayerProfile as a JSON file through SaveGameCodec, with a .bak copy and a size cap
 * applied on both write and read. Saves write a unique temp file, flush it to disk, then swap it
 * in with File.Replace, which keeps the previous file as .bak. Load falls back to .bak when the
 * primary is missing or corrupt. RestoreBackup then copies that backup into place so saving works
 * again. A lock object serializes calls within the instance, and an exclusively opened .lock file
 * keeps other processes from writing at the same time.
 */
using System.Text;
using System.Text.Json;
using Valberex.Application;
using Valberex.Domain;
namespace Valberex.Infrastructure;
public sealed class JsonSaveGameService:ISaveGameService
{
 /// <summary>
 /// 4 × 1024 × 1024 = 4,194,304 bytes.
 /// </summary>
 public const int MaxSaveBytes=4*1024*1024; // hard cap before deserialization
 private readonly string _path; private readonly SaveGameCodec _codec; private readonly object _gate=new();
 public JsonSaveGameService(string path, SaveGameCodec codec){ArgumentException.ThrowIfNullOrWhiteSpace(path);ArgumentNullException.ThrowIfNull(codec);_path=Path.GetFullPath(path);_codec=codec;}
 /// <summary>
 /// If another process holds the .lock file, opening it throws IOException and the save fails with
 /// that message. An existing primary that does not load (corrupt, unsupported version or
 /// unreadable) is never overwritten, so saving after a backup recovery fails until RestoreBackup
 /// runs. The finally block removes the temp file whenever the swap did not consume it.
 /// </summary>
 public SaveWriteResult Save(PlayerProfile profile){lock(_gate){string temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";try{var json=_codec.Serialize(profile);var bytes=Encoding.UTF8.GetBytes(json);if(bytes.Length>MaxSaveBytes)return new SaveWriteResult(false,"Save size limit exceeded.");Directory.CreateDirectory(Path.GetDirectoryName(_path)!);using var mutex=new FileStream(_path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);if(File.Exists(_path)){var existing=Read(_path);if(existing.Status!=SaveLoadStatus.Loaded)return new SaveWriteResult(false,"Existing save is invalid/unsupported; preserve it and choose a new profile path or explicit recovery.");}using(var fs=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(bytes);fs.Flush(true);}if(File.Exists(_path))File.Replace(temp,_path,_path+".bak");else File.Move(temp,_path);return new SaveWriteResult(true,"Saved.");}catch(Exception e)when(IsExpected(e)){return new SaveWriteResult(false,e.Message);}finally{try{if(File.Exists(temp))File.Delete(temp);}catch(IOException){}catch(UnauthorizedAccessException){}}}}
 /// <summary>
 /// Only NotFound and Corrupt trigger the backup. UnsupportedVersion and AccessDenied are returned
 /// unchanged. If the backup also fails to load, the primary's result is returned.
 /// </summary>
 public SaveLoadResult Load(){lock(_gate){var primary=Read(_path);if((primary.Status==SaveLoadStatus.NotFound||primary.Status==SaveLoadStatus.Corrupt)){var backup=Read(_path+".bak");return backup.Status==SaveLoadStatus.Loaded?new SaveLoadResult(SaveLoadStatus.RecoveredBackup,backup.Profile,"Recovered previous save; original file preserved."):primary;}return primary;}}
 /// <summary>
 /// Makes a RecoveredBackup profile savable again: only a missing or corrupt primary is replaced, by a copy
 /// of a backup that loads, and a damaged primary is kept as ".corrupt-&lt;stamp&gt;". A readable primary is left as is.
 /// </summary>
 public SaveWriteResult RestoreBackup(){lock(_gate){try{var primary=Read(_path);if(primary.Status==SaveLoadStatus.Loaded)return new SaveWriteResult(true,"Save is readable; nothing to restore.");if(primary.Status!=SaveLoadStatus.NotFound&&primary.Status!=SaveLoadStatus.Corrupt)return new SaveWriteResult(false,primary.Message);var backup=Read(_path+".bak");if(backup.Status!=SaveLoadStatus.Loaded)return new SaveWriteResult(false,backup.Message);using var mutex=new FileStream(_path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);if(File.Exists(_path))File.Move(_path,_path+".corrupt-"+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));File.Copy(_path+".bak",_path);return new SaveWriteResult(true,"Backup restored; original file preserved.");}catch(Exception e)when(IsExpected(e)){return new SaveWriteResult(false,e.Message);}}}
 /// <summary>
 /// The UnsupportedSaveVersionException catch must come before the general catch so it maps to its
 /// own status. Any IOException, including a sharing conflict, maps to AccessDenied. Only codec and
 /// format errors end up as Corrupt.
 /// </summary>
 private SaveLoadResult Read(string path){try{if(!File.Exists(path))return new SaveLoadResult(SaveLoadStatus.NotFound,null,"No save found.");using var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);if(fs.Length>MaxSaveBytes)return new SaveLoadResult(SaveLoadStatus.Corrupt,null,"Save size limit exceeded.");using var r=new StreamReader(fs,Encoding.UTF8,detectEncodingFromByteOrderMarks:true);return new SaveLoadResult(SaveLoadStatus.Loaded,_codec.Deserialize(r.ReadToEnd()),"Loaded.");}catch(UnsupportedSaveVersionException e){return new SaveLoadResult(SaveLoadStatus.UnsupportedVersion,null,e.Message);}catch(IOException e){return new SaveLoadResult(SaveLoadStatus.AccessDenied,null,e.Message);}catch(UnauthorizedAccessException e){return new SaveLoadResult(SaveLoadStatus.AccessDenied,null,e.Message);}catch(Exception e)when(IsExpected(e)){return new SaveLoadResult(SaveLoadStatus.Corrupt,null,e.Message);}}
 /// <summary>
 /// Exceptions outside this list are not converted into results and propagate to the caller.
 /// </summary>
 private static bool IsExpected(Exception e){return e is IOException||e is UnauthorizedAccessException||e is JsonException||e is ArgumentException||e is FormatException||e is InvalidOperationException||e is UnsupportedSaveVersionException||e is OverflowException;}
}
