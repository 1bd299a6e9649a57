/*
 * Launches a Python server after checking that the package files match a signed manifest. Main
 * calls Verify, which reads the manifest through Safe, checks its RSA signature, and compares a
 * SHA-256 hash of each listed file against the manifest. Safe confines relative names to the
 * executable's folder and rejects any path with a redirected (reparse-point) component. The
 * bundled interpreter is then started with quoted arguments inside a job object, so closing the
 * job also ends the server's processes.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Text;
using System.Threading;

internal static class ServerConsole {
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16000000 };
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern uint GetFileAttributesW(string path);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// Turns a path into extended-length form, so C:\a becomes \\?\C:\a and \\srv\share becomes
    /// \\?\UNC\srv\share; paths already prefixed pass through unchanged.
    /// </summary>
    private static string Extended(string path) {
        if (path.StartsWith(@"\\?\")) return path;
        return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
    }
    /// <summary>
    /// Returns the full path under Root, or throws if the name is absolute, uses backslashes or
    /// "..", is missing, or has a reparse point anywhere along the way.
    /// </summary>
    private static string Safe(string name) {
        if (string.IsNullOrEmpty(name) || name.Contains(":") || name.Contains(@"\") || name.StartsWith("/") || name.Contains(".."))
            throw new Exception("Invalid package path.");
        string path = Root + "\\" + name.Replace('/', '\\');
        // A result of uint.MaxValue means the attributes could not be read. This check comes first
        // so a missing target gets its own message.
        if (GetFileAttributesW(Extended(path)) == uint.MaxValue) throw new Exception("Package file missing: " + name);
        string current = path;
        // Walks upward one segment at a time, so python/python.exe checks Root\python\python.exe,
        // then Root\python, then Root itself. 0x400 is the reparse-point attribute.
        while (true) {
            uint attrs = GetFileAttributesW(Extended(current));
            if (attrs == uint.MaxValue) throw new Exception("Package folder missing: " + name);
            if ((attrs & 0x400) != 0) throw new Exception("Redirected package file: " + name);
            if (string.Equals(current, Root, StringComparison.OrdinalIgnoreCase)) break;
            current = current.Substring(0, current.LastIndexOf('\\'));
        }
        return path;
    }
    private static string Hash(string path) {
        // Opens for generic read, sharing read only, for an existing file, with the
        // sequential-scan hint. Hashing uses the same extended path as Safe.
        using (SafeFileHandle safeHandle = CreateFileW(Extended(path), 0x80000000, 1, IntPtr.Zero, 3, 0x08000000, IntPtr.Zero)) {
            if (safeHandle.IsInvalid) throw new Exception("Cannot read a package file.");
            using (FileStream stream = new FileStream(safeHandle, FileAccess.Read))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
    private static void Verify() {
        // The manifest must have base64 "payload" and "signature" entries. A missing key throws,
        // and Main reports it.
        Dictionary<string,string> envelope = Json.Deserialize<Dictionary<string,string>>(File.ReadAllText(Safe("server-manifest.json")));
        byte[] payload = Convert.FromBase64String(envelope["payload"]);
        byte[] signature = Convert.FromBase64String(envelope["signature"]);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.FromXmlString(ServerSigning.PublicXml);
            // The payload is parsed only after the signature over its raw bytes checks out.
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new Exception("Package signature invalid. Reinstall ATLAS Server.");
        }
        Dictionary<string,string> files = Json.Deserialize<Dictionary<string,string>>(Encoding.UTF8.GetString(payload));
        // The payload maps relative file names to lowercase hex SHA-256 digests. Only the listed
        // files are compared.
        foreach (KeyValuePair<string,string> item in files) if (Hash(Safe(item.Key)) != item.Value) throw new Exception("Package file changed: " + item.Key + ". Reinstall ATLAS Server.");
    }
    /// <summary>
    /// Quotes one argument so the child's command-line parser reads it back unchanged. Backslashes
    /// are counted and written out only when the next character is known. Before a quote they are
    /// doubled plus one, so a\"b becomes "a\\\"b". Before the closing quote they are doubled, so x\
    /// becomes "x\\".
    /// </summary>
    private static string Quote(string arg) {
        StringBuilder output = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in arg) {
            if (c == '\\') slashes++;
            else if (c == '"') { output.Append('\\', (slashes * 2) + 1).Append(c); slashes = 0; }
            else { output.Append('\\', slashes).Append(c); slashes = 0; }
        }
        output.Append('\\', slashes * 2).Append('"');
        return output.ToString();
    }
    private static int Main(string[] args) {
        using (Mutex singleInstance = new Mutex(false, @"Global\ATLAS.Server.Running")) {
        try {
            // Both path switches are set before Verify performs its first file access.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            Verify();
            // With --verify-package as the only argument, the process stops after the check and
            // returns 0.
            if (args.Length == 1 && args[0] == "--verify-package") { Console.WriteLine("PASS: signed ATLAS Server package verified."); return 0; }
            // -I runs Python in isolated mode and -B stops it writing bytecode files. The script
            // path goes through Safe like every other package file.
            StringBuilder child = new StringBuilder("-I -B " + Quote(Safe("server_bootstrap.py")));
            foreach (string arg in args) child.Append(" ").Append(Quote(arg));
            ProcessStartInfo start = new ProcessStartInfo(Safe("python/python.exe"), child.ToString());
            start.UseShellExecute = false; start.WorkingDirectory = Root;
            using (ChildJob job = new ChildJob())
            using (Process server = new Process { StartInfo = start }) {
                string gate = Path.Combine(Path.GetTempPath(), "atlas-start-" + Guid.NewGuid().ToString("N"));
                // StartInfo refers to start, so this variable still reaches the child as long as
                // it is set before Start.
                start.EnvironmentVariables["ATLAS_SERVER_START_GATE"] = gate;
                try {
                    // The gate file is written only after the child has been assigned to the job.
                    // Its existence marks that point, and finally deletes it on every exit path.
                    server.Start(); job.Add(server);
                    File.WriteAllText(gate, "ready");
                    server.WaitForExit();
                    // The child's exit code becomes this process's exit code. Any exception prints
                    // its message and returns 1.
                    return server.ExitCode;
                } finally { if (File.Exists(gate)) File.Delete(gate); }
            }
        } catch (Exception ex) { Console.Error.WriteLine("ATLAS Server: " + ex.Message); return 1; }
        }
    }

    private sealed class ChildJob : IDisposable {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr security, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// These structs mirror JOBOBJECT_EXTENDED_LIMIT_INFORMATION and its nested parts. Field
        /// order and types must stay as they are for the marshalled size and layout to match.
        /// </summary>
        private struct Basic { public long ProcessUserTime, JobUserTime; public uint Flags; public UIntPtr MinWorkingSet, MaxWorkingSet; public uint ActiveProcesses; public UIntPtr Affinity; public uint Priority, Scheduling; }
        private struct Io { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
        private struct Limits { public Basic Basic; public Io Io; public UIntPtr ProcessMemory, JobMemory, PeakProcess, PeakJob; }
        private IntPtr handle = IntPtr.Zero;
        public ChildJob() {
            handle = CreateJobObject(IntPtr.Zero, null);
            if (handle == IntPtr.Zero) throw new Exception("Cannot create server process group.");
            Limits limits = new Limits();
            limits.Basic.Flags = 0x2000; // kill all assigned processes on close
            int size = Marshal.SizeOf(typeof(Limits));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try {
                Marshal.StructureToPtr(limits, ptr, false);
                // Information class 9 is the extended limit information set up above.
                if (!SetInformationJobObject(handle, 9, ptr, (uint)size)) throw new Exception("Cannot configure server process cleanup.");
            } finally { Marshal.FreeHGlobal(ptr); }
        }
        public void Add(Process process) {
            // If assignment fails, the already started child is killed rather than left running
            // outside the job.
            if (!AssignProcessToJobObject(handle, process.Handle)) {
                if (!process.HasExited) process.Kill();
                throw new Exception("Cannot supervise server processes.");
            }
        }
        public void Dispose() {
            // Closing the handle, with the kill-on-close flag set, ends every process still in the
            // job. Zeroing it makes repeated Dispose calls do nothing.
            if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; }
        }
    }
}
