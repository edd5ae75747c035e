/*
 * Checks the installation before the module runs. It hashes listed game files and BepInEx core
 * libraries against expected SHA-256 values, including already-loaded copies of those libraries.
 * It parses BepInEx.cfg for a required entrypoint and a hidden manager object, requires that no
 * plugin other than this one is loaded, and pins the Json.NET assembly hash. Verify throws
 * InvalidOperationException at the first mismatch, using Hash and Configuration as helpers.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using System; using System.IO; using System.Reflection; using System.Security.Cryptography;
namespace GarvaRel.Modules.House {
static class Contract {
 /// <summary>
 /// BitConverter output with dashes removed is uppercase hex, so the expected hashes in the rows
 /// must use that form.
 /// </summary>
 internal static string Hash(string path) { using (var f=File.OpenRead(path)) using (var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-",""); }
 internal static bool Configuration(string text) {
  // Parses an INI-like text and stores each value under "section/key". Keys that appear before any
  // section header are stored as "/key".
  var lines=text.Split('\n'); var sections=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal); var values=new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal); string current="";
  foreach(var raw in lines){var line=raw.Trim(); if(line.Length==0||line.StartsWith("#",StringComparison.Ordinal)||line.StartsWith(";",StringComparison.Ordinal)) continue;
   // The whole file is rejected if a header lacks its closing bracket, has padding inside the
   // brackets, or repeats an earlier section name.
   if(line[0]=='['){if(line[line.Length-1]!=']')return false; current=line.Substring(1,line.Length-2); if(current!=current.Trim()||!sections.Add(current))return false; continue;}
   // Lines without '=' are skipped. A repeated key within the same section rejects the file.
   int i=line.IndexOf('='); if(i<0)continue; var key=line.Substring(0,i).Trim(); var val=line.Substring(i+1).Trim(); var path=current+"/"+key; if(values.ContainsKey(path))return false; values.Add(path,val);}         
  string a,b,c,h;
  // All comparisons are ordinal except HideManagerGameObject, which accepts "true" in any letter
  // case.
  return values.TryGetValue("Preloader.Entrypoint/Assembly",out a)&&a=="Assembly-CSharp.dll"&&values.TryGetValue("Preloader.Entrypoint/Type",out b)&&b=="GameManagerLoader"&&values.TryGetValue("Preloader.Entrypoint/Method",out c)&&c=="Awake"&&values.TryGetValue("Chainloader/HideManagerGameObject",out h)&&string.Equals(h,"true",StringComparison.OrdinalIgnoreCase);
 }
 internal static void Verify() {
  // The game root is taken as two directories above the folder of the assembly that defines
  // GameManager.
  string game=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Code.GameManagers.GameManager).Assembly.Location),"..",".."));
  // Each row has the form "relative/path|hash", and forward slashes are converted to the platform
  // separator. A missing file throws from File.OpenRead.
  foreach(var row in NativeFiles.Rows){var p=row.Split('|');if(Hash(Path.Combine(game,p[0].Replace('/',Path.DirectorySeparatorChar)))!=p[1])throw new InvalidOperationException("Nicht unterstützte House Flipper-Dateien.");}
  string core=Path.Combine(game,"BepInEx","core"); var loaded=AppDomain.CurrentDomain.GetAssemblies();
  // Each library is checked on disk first. Any loaded assembly with the same simple name must then
  // be non-dynamic and have the same hash.
  foreach(var row in NativeLibraries.Rows){var p=row.Split('|');if(Hash(Path.Combine(core,p[0]))!=p[1])throw new InvalidOperationException("Loaderbibliothek nicht bestätigt.");var name=Path.GetFileNameWithoutExtension(p[0]);foreach(var a in loaded)if(a.GetName().Name==name){if(a.IsDynamic||Hash(a.Location)!=p[1])throw new InvalidOperationException("Geladene Loaderbibliothek nicht bestätigt.");}}
  if(!Configuration(File.ReadAllText(Path.Combine(game,"BepInEx","config","BepInEx.cfg"))))throw new InvalidOperationException("Frühe House Flipper-Konfiguration fehlt.");
  // Any plugin ID other than this module's own fails the check. An empty plugin list passes.
  foreach(var id in Chainloader.PluginInfos.Keys){if(id!="lanrenix.houseflipper.singleplayer")throw new InvalidOperationException("Andere Spielmodule aktiv.");}
  if(Hash(typeof(JsonConvert).Assembly.Location)!="A56146202232958F46BD6A28B5A7DA166AEA123EE0D646735A46E5C341DFBF1F")throw new InvalidOperationException("Andere JSON-Bibliothek geladen.");
 }
}}
