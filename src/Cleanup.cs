/*
 * Removes package folders under a root directory and drops their entries from two JSON registries
 * before deleting them. For each of the two app subfolders, it collects the folders whose names
 * match the app's pattern. It filters packages.json by contentPath and the host preferences.json
 * by path prefix, writes both back, then deletes the folders. A wrong argument count returns 2,
 * and any exception, including a reparse point met on the way, returns 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
internal class Cleanup
{
  static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength=8388608, RecursionLimit=100 };
  /// <summary>
  /// Throws when an existing path is a reparse point, such as a symlink or junction, so no later
  /// step follows a link; missing paths pass.
  /// </summary>
  static void Safe(string p) { if ((Directory.Exists(p)||File.Exists(p)) && (File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new Exception("Unsafe link"); }
  /// <summary>
  /// The file's byte length is compared against the serializer's character limit before reading,
  /// and a JSON root that is not an object fails the cast.
  /// </summary>
  static Dictionary<string,object> Read(string p) { Safe(p); if (new FileInfo(p).Length>json.MaxJsonLength) throw new Exception("Oversized JSON"); return (Dictionary<string,object>)json.DeserializeObject(File.ReadAllText(p,Encoding.UTF8)); }
  /// <summary>
  /// Writes to a uniquely named temp file beside the target and lets File.Replace swap it in; the
  /// finally removes the temp file if the replace threw.
  /// </summary>
  static void Write(string p,object v) { string t=p+"."+Guid.NewGuid().ToString("N")+".tmp"; try { File.WriteAllText(t,json.Serialize(v),new UTF8Encoding(false)); File.Replace(t,p,null); } finally { if(File.Exists(t)) File.Delete(t); } }
  static int Main(string[] args) { try { if(args.Length!=1) return 2; string root=Path.GetFullPath(args[0]); Safe(root);
    foreach(string app in new string[]{"after-effects","premiere-pro"}) { string dir=Path.Combine(root,app); Safe(dir); if(!Directory.Exists(dir)) continue;
      var removed=new List<string>(); var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // A matching name looks like "premiere-pro-blur-0123456789abcdef": the app, a slug, then 16
      // hex digits; contentPath values are compared to these names without regard to case.
      foreach(string d in Directory.GetDirectories(dir)) { if(Regex.IsMatch(Path.GetFileName(d),"^"+app+@"-[a-z0-9][a-z0-9-]*-[a-f0-9]{16}$")) { Safe(d); removed.Add(Path.GetFullPath(d)); ids.Add(Path.GetFileName(d)); } }
      string reg=Path.Combine(dir,"packages.json"); Dictionary<string,object> rv=null; Safe(reg);
      if(File.Exists(reg)){ rv=Read(reg); var packs=(Dictionary<string,object>)rv["packages"]; var del=new List<string>(); foreach(KeyValuePair<string,object> kv in packs) { Dictionary<string,object> o=kv.Value as Dictionary<string,object>; if(o!=null && o.ContainsKey("contentPath") && ids.Contains(Convert.ToString(o["contentPath"]))) del.Add(kv.Key); } foreach(string id in del) packs.Remove(id); }
      // Every level of the nested path is checked, not only the final file.
      string host=dir; foreach(string part in new string[]{"native","Torlerel","Atom Extension","preferences.json"}){ host=Path.Combine(host,part); Safe(host); }
      // The separator suffix keeps a path in "…abcdef2" from matching the removed folder
      // "…abcdef".
      Dictionary<string,object> hv=null; if(File.Exists(host)){ hv=Read(host); if(hv.ContainsKey("packages")) { List<object> pkgs=new List<object>(); foreach(object it in (object[])hv["packages"]) { Dictionary<string,object> o=it as Dictionary<string,object>; bool remove=false; if(o!=null && o.ContainsKey("path")) { string p=Path.GetFullPath(Convert.ToString(o["path"])); foreach(string d in removed) if(p.StartsWith(d+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {remove=true;break;} } if(!remove) pkgs.Add(it); } hv["packages"]=pkgs; } }
      // Folders are deleted only after both files were read, filtered and written, so a bad or
      // oversized file, or a failed write, throws before anything is removed.
      if(rv!=null) Write(reg,rv); if(hv!=null) Write(host,hv);
      // Deletes recursively, contents included.
      foreach(string d in removed) Directory.Delete(d,true);
    } return 0; } catch { return 1; } }
}
