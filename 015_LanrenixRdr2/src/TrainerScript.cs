/*
 * Captures facts about the running process (main image, system directory, loaded module paths, and
 * the name, version and location of three managed assemblies) and passes them to
 * Rdr2StartupVerifier. StartupVerification keeps the outcome in static properties. The
 * TrainerScript constructor reads them right after TryVerify and throws when verification fails,
 * so the script never hooks its events. On success it starts a diagnostic log next to the verified
 * module path and builds an Rdr2Controller with the verified identity. It then routes Tick to the
 * controller and Aborted to disposal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;using System.IO;using System.Reflection;using System.Security.Cryptography;using System.Text;
using RDR2;
using GarvaRel.Access;
using Lanrenix.Rdr2.WeaponAlternative;

namespace Lanrenix.Rdr2
{
sealed class Rdr2CurrentEnvironment:IRdr2StartupEnvironment{
 public string ProcessImage{get;private set;}
 public string SystemDirectory{get;private set;}
 public string[] LoadedNativePaths{get;private set;}
 public Rdr2ManagedImage Api{get;private set;}
 public Rdr2ManagedImage Own{get;private set;}
 public Rdr2ManagedImage Json{get;private set;}
 /// <summary>
 /// A missing assembly version becomes an empty string.
 /// </summary>
 static Rdr2ManagedImage Image(Assembly assembly){AssemblyName name=assembly.GetName();return new Rdr2ManagedImage(name.Name,name.Version==null?"":name.Version.ToString(),assembly.Location);}
 public static Rdr2CurrentEnvironment Capture(){
  // Each ProcessModule is disposed right after its FileName is copied; the Process itself is
  // disposed by the using block.
  using(Process process=Process.GetCurrentProcess()){List<string> modules=new List<string>();foreach(ProcessModule module in process.Modules)using(module)modules.Add(module.FileName);
   return new Rdr2CurrentEnvironment{ProcessImage=process.MainModule?.FileName??"",SystemDirectory=Environment.SystemDirectory,LoadedNativePaths=modules.ToArray(),Api=Image(typeof(RDR2.Script).Assembly),Own=Image(typeof(TrainerScript).Assembly),Json=Image(typeof(Newtonsoft.Json.JsonConvert).Assembly)};}
 }
}
internal static class StartupVerification{
 internal static Rdr2ModuleIdentity Identity{get;private set;}
 internal static string VerifiedModuleFile{get;private set;}
 internal static string LastProblem{get;private set;}="Startprüfung wurde noch nicht ausgeführt.";
 internal static bool TryVerify(){
  try{
   // Clearing the results first means a failed or throwing verification leaves no identity from an
   // earlier run.
   Identity=null;VerifiedModuleFile=null;Rdr2CurrentEnvironment environment=Rdr2CurrentEnvironment.Capture();string problem;Rdr2ModuleIdentity identity;
   bool ok=Rdr2StartupVerifier.TryVerify(environment,new Rdr2PhysicalFiles(),out problem,out identity);
   // The module path is built from the game executable's directory, as that directory plus
   // scripts, Lanrenix and Lanrenix.Rdr2.dll. LastProblem takes the verifier's message whether or
   // not verification succeeded.
   if(ok){Identity=identity;VerifiedModuleFile=Path.Combine(Path.GetDirectoryName(environment.ProcessImage),"scripts","Lanrenix","Lanrenix.Rdr2.dll");}LastProblem=problem;return ok;
  }catch(Exception ex){Identity=null;LastProblem=ex.Message;return false;}
 }
}
public sealed class TrainerScript : RDR2.Script
{
 readonly Rdr2Controller controller=null;
 readonly Rdr2WeaponDiagnosticLog diagnostic=null;
 public TrainerScript(){if(!StartupVerification.TryVerify())throw new InvalidOperationException("Lanrenix RDR2-Startprüfung: "+StartupVerification.LastProblem);
  // Any failure is swallowed so the script still loads. If the log cannot be constructed,
  // diagnostic stays null and the controller gets no trace callback.
  try{diagnostic=new Rdr2WeaponDiagnosticLog(StartupVerification.VerifiedModuleFile,null);diagnostic.Start();}catch{}
  controller=new Rdr2Controller(new Rdr2SdkNative(),true,diagnostic==null?(Action<string>)null:diagnostic.Trace,null,0,StartupVerification.Identity);Tick+=OnTick;Aborted+=OnAbort;}
 void OnTick(object sender,EventArgs args){if(controller!=null)controller.Tick();}
 /// <summary>
 /// The controller is disposed before the diagnostic log it may still write through.
 /// </summary>
 void OnAbort(object sender,EventArgs args){ if(controller!=null)controller.Dispose(); if(diagnostic!=null)diagnostic.Dispose();}
}
}
