using System.Reflection;
using GarvaRel.Modules;

namespace Lanrenix.Hacknet {
  /// <summary>
  /// The runtime the Manager installs once Hacknet.exe has loaded: it starts the core bridge for the
  /// game and disposes it at process exit. The first commit holds no feature for this game, so the
  /// bridge is given no mode probe (its mode stays Unknown, which admits no request) and nothing
  /// pumps it, so every request times out; Execute refuses whatever reaches it.
  /// </summary>
  public static class Native {
    static EngineBridge bridge;
    public static void Install(Assembly hacknet) {
      bridge = new EngineBridge("hacknet", Execute, delegate { }, null);
    }
    public static void Shutdown() {
      EngineBridge current = bridge; bridge = null;
      if (current != null) current.Dispose();
    }
    static Reply Execute(Request request) {
      return new Reply { Ok = false, Error = "Unbekannter Auftrag." };
    }
  }
}
