using System;
using System.Collections.Generic;
using System.IO;

namespace GarvaRel.SpaceStationAlpha {
 /// <summary>
 /// Stand in for the StreamReader/StreamWriter calls at Hooks.Transform's anchors, taking the same
 /// stack values, and record on the innermost scope's wave or save what the streams did: in the load
 /// iterator (1090) the first reader read to its end (CountEOF), the second gave a first line
 /// (Header) and read to its end (DataEOF); a new game's template writer (757) closed
 /// (TemplateClosed); a save's writer (759) closed (SaveRun.Closed).
 /// </summary>
 internal static class Streams {
  sealed class Track{internal Wave Wave;internal int Index;}
  static readonly Dictionary<object,Track> readers=new Dictionary<object,Track>();
  static readonly Dictionary<object,Wave> templates=new Dictionary<object,Wave>();
  static Scope Top(int id){ var s=Hooks.Source; if(s==null||!s.OnThread||s.Stack.Count==0)return null; var t=s.Stack[s.Stack.Count-1]; return t.Id==id?t:null; }
  /// <summary>
  /// Counts only readers the wave's own iterator opens.
  /// </summary>
  internal static StreamReader OpenReader(string path){ var r=new StreamReader(path); var s=Top(1090); if(s!=null&&s.Wave!=null&&Raw.Same(s.Owner,s.Wave.Iterator)){ s.Wave.Readers++; readers[r]=new Track{Wave=s.Wave,Index=s.Wave.Readers}; } return r; }
  internal static string ReadLine(StreamReader r){ string line=r.ReadLine(); Track t; if(!readers.TryGetValue(r,out t))return line;
   if(line==null){ readers.Remove(r); if(t.Index==1)t.Wave.CountEOF=true; else if(t.Index==2)t.Wave.DataEOF=true; }
   else if(t.Index==2)t.Wave.Header=true;
   return line; }
  internal static StreamWriter OpenWriter(string path){ var w=new StreamWriter(path); var save=Top(759); if(save!=null&&save.Save!=null&&save.Save.Writer==null)save.Save.Writer=w; var make=Top(757); if(make!=null&&make.Wave!=null&&make.Wave.New)templates[w]=make.Wave; return w; }
  /// <summary>
  /// Closed is recorded only after the native close returned.
  /// </summary>
  internal static void CloseWriter(StreamWriter w){ w.Close(); var save=Top(759); if(save!=null&&save.Save!=null&&Raw.Same(save.Save.Writer,w))save.Save.Closed=true; Wave t; if(templates.TryGetValue(w,out t)){ templates.Remove(w); if(Top(757)!=null)t.TemplateClosed=true; } }
 }
}
