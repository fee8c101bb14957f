using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VelveNia;

public sealed record UpdateInfo(string Version, string Url, long Size, string Sha256);

public static class Updater
{
    /// <summary>
    /// One client serves both the check and the download. The long timeout leaves room for a large
    /// installer on a slow line.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    // Certificate subject the official installer is signed with.
    private static readonly string[] IxroviaSubjects =
    {
        "CN=Ixrovia Technologies, O=Ixrovia Technologies, C=MY",
        "CN=Ixrovia Technologies"
    };

    /// <summary>Ask the update server whether a newer Windows installer exists.</summary>
    public static async Task<UpdateInfo?> Check()
    {
        // Any failure, such as no network or bad JSON, is treated as no update rather than an
        // error to the caller.
        try
        {
            // JALVIZO_UPDATES points the check at another release channel (the stand-in in stubs/PosServer).
            var channel = Environment.GetEnvironmentVariable("JALVIZO_UPDATES") ?? "https://zps.ixrovia.example";
            var json = await Http.GetStringAsync(channel + "/api/v1/app/latest?platform=windows");
            var node = System.Text.Json.Nodes.JsonNode.Parse(json)!;
            var info = new UpdateInfo(Pos.Str(node, "version") ?? "", Pos.Str(node, "url") ?? "",
                                      Pos.Long(node, "size"), Pos.Str(node, "sha256") ?? "");
            // An update needs a download URL and a strictly newer version. The same version gives
            // null.
            return info.Url.Length > 0 && IsNewer(info.Version, Api.Version) ? info : null;
        }
        catch { return null; }
    }

    /// <summary>Download the installer to the temp folder. progress = 0..1 (for a bar).</summary>
    public static async Task<string?> Download(UpdateInfo info, IProgress<double>? progress)
    {
        // A second download of the same version overwrites the earlier file.
        string path = Path.Combine(Path.GetTempPath(), "VelveNia-Setup-" + info.Version + ".exe");

        // Reading only the headers first lets the body stream to disk instead of being buffered in
        // memory.
        using var res = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
        res.EnsureSuccessStatusCode();

        // Falls back to the advertised size when the server sends no length. With neither, no
        // progress is reported.
        long total = res.Content.Headers.ContentLength ?? info.Size;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        await using var input = await res.Content.ReadAsStreamAsync();
        await using var output = File.Create(path);
        var buf = new byte[81920];
        long done = 0;
        int n;
        while ((n = await input.ReadAsync(buf)) > 0)
        {
            await output.WriteAsync(buf.AsMemory(0, n));
            sha.AppendData(buf, 0, n);                    // hashed as it streams, no second pass
            done += n;
            if (total > 0) progress?.Report((double)done / total);
        }
        await output.DisposeAsync(); // closed before it is checked, deleted or opened for its signature

        string hex = Convert.ToHexString(sha.GetHashAndReset());
        // Case is ignored because ToHexString gives upper case and the advertised hash may be
        // lower case.
        if (!hex.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The file is deleted so one that failed the check is never left to be run.
            File.Delete(path);
            throw new InvalidOperationException("The downloaded update failed its integrity check. Try again.");
        }

        // The hash only proves the file matches what the server advertised. Make sure that work
        // really came from Ixrovia before anything is allowed to run it elevated.
        VerifyPublisher(path);
        return path;
    }

    /// <summary>
    /// Confirm the downloaded installer is signed by Ixrovia. Development builds are unsigned, so
    /// an unsigned build skips the check. A signed build will not run an unsigned (or foreign) installer.
    /// </summary>
    private static void VerifyPublisher(string installer)
    {
        string? mine = SignerSubject(Environment.ProcessPath);
        if (mine is null) return; // we're unsigned ourselves: nothing to anchor against

        string? theirs = SignerSubject(installer);
        // The installer needs a trusted Authenticode signature. Its subject must also be on the
        // list along with ours, or be exactly ours.
        bool ok = theirs is not null && SignatureTrusted(installer)
               && (IxroviaSubjects.Contains(mine) && IxroviaSubjects.Contains(theirs) || theirs == mine);

        if (!ok)
        {
            File.Delete(installer);
            throw new InvalidOperationException("The update is not signed by Ixrovia Technologies. It was not installed.");
        }
    }

    private static string? SignerSubject(string? file)
    {
        if (file is null) return null;
        // This reads the signer certificate without checking the signature, hence
        // SignatureTrusted. An unsigned file throws here and gives null.
        try { return X509Certificate.CreateFromSignedFile(file).Subject; }
        catch { return null; }
    }

    // Authenticode: the file's signature matches its contents and chains to a root this PC trusts.
    private static bool SignatureTrusted(string file)
    {
        // Both unmanaged buffers are freed in finally, whether or not the call succeeds.
        IntPtr path = Marshal.StringToHGlobalUni(file), info = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path }, info, false);
            var data = new WINTRUST_DATA { cbStruct = Marshal.SizeOf<WINTRUST_DATA>(), dwUIChoice = 2 /* no UI */, dwUnionChoice = 1 /* file */, pFile = info };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // Zero is the only success result, and any other code counts as untrusted.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        catch { return false; }
        finally { Marshal.FreeHGlobal(info); Marshal.FreeHGlobal(path); }
    }

    /// <summary>
    /// Field order and sizes must stay as in the Win32 structures. cbStruct tells the API which
    /// size it was given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public int cbStruct;
        public IntPtr pcwszFilePath, hFile, pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public int dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public int dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll")] private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>Run the installer silently.</summary>
    public static void Install(string installer)
    {
        // Inno Setup: run quietly, closing the running app.
        var psi = new ProcessStartInfo(installer,
            "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS")
        { UseShellExecute = true };
        // Shell execute lets Windows raise the elevation prompt the installer asks for. This call
        // does not wait for the installer to finish.
        Process.Start(psi);
    }

    /// Compare dotted versions: "2.17.5" > "2.17.4".
    public static bool IsNewer(string latest, string current)
    {
        // Non-numeric parts and missing parts count as 0, so "2.17" equals "2.17.0". Parts compare
        // as numbers, so "2.17.10" beats "2.17.9".
        static int[] Parts(string v) => v.Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
        var a = Parts(latest);
        var b = Parts(current);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0;
            int y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        // Equal versions are not newer.
        return false;
    }
}
