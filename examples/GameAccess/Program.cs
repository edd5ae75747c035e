using System;
using System.Text;
using Lanrenix.GameAccess;

namespace GarvaRel.Examples.GameAccess
{
    /// <summary>
    /// dotnet run --project examples/GameAccess
    /// Calls the library's public API on input made here and prints each result or refusal code. The
    /// manifest is checked against the library's built-in key only; nothing here is signed with it, so
    /// every manifest is refused (invalid_manifest before the signature check, invalid_signature after).
    /// </summary>
    internal static class Program
    {
        static void Show(string label, Func<string> call)
        {
            string result;
            try { result = "ok: " + call(); }
            catch (GameAccessException e) { result = "refused: " + e.Message; }
            Console.WriteLine(label.PadRight(48) + result);
        }

        static int Main()
        {
            foreach (string path in new[] { "content/level1.dat", "bin/game.exe", "../outside.dat", "/absolute.dat", "data\\file.dat", "con.txt", "maps/lpt1.log", "trailing.", "a//b" })
                Show("SafeRelativePath(\"" + path.Replace("\\", "\\\\") + "\")", () => GamePackageManifest.SafeRelativePath(path));

            string nonce = new string('a', 64);
            string payload = "{\"v\":1,\"aud\":\"lanrenix-game-package\",\"game_id\":\"example-game\",\"version\":\"1.0.0\",\"entry_point\":\"bin/game.exe\","
                + "\"package\":{\"size\":1,\"sha256\":\"" + new string('0', 64) + "\"},\"files\":[{\"path\":\"bin/game.exe\",\"size\":1,\"sha256\":\"" + new string('0', 64) + "\"}],"
                + "\"nonce\":\"" + nonce + "\",\"issued_ms\":1}";
            string envelope = "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "\",\"signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}";
            Show("ParseSigned(unsigned envelope)", () => Describe(GamePackageManifest.ParseSigned(envelope, "example-game", nonce, 120)));
            Show("ParseSigned(nonce not 64 hex)", () => Describe(GamePackageManifest.ParseSigned(envelope, "example-game", "nonce", 120)));
            Show("ParseSigned(elapsed 20000 ms)", () => Describe(GamePackageManifest.ParseSigned(envelope, "example-game", nonce, 20000)));
            Show("ParseSigned(payload and signature missing)", () => Describe(GamePackageManifest.ParseSigned("{}", "example-game", nonce, 120)));
            return 0;
        }

        static string Describe(GamePackageManifest m) { return m.GameId + " " + m.Version + " " + m.EntryPoint + " (" + m.Files.Count + " files)"; }
    }
}
