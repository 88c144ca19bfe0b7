/*
 * Lets a non-elevated process hand elevation-requiring work to an elevated copy of its own
 * executable over a named pipe. Connect creates a pipe under a fresh GUID name, with an ACL for
 * the requesting SID and the administrators group. It then launches the executable with an
 * elevation verb, passing the SID and pipe id, and accepts only that launched process as the
 * client. RunWorker is the elevated end: it checks that the pipe's server is this executable
 * running under the given SID, then loops reading commands until the stop string arrives. Every
 * message is a length-prefixed UTF-8 string of at most 16384 bytes. The first connection failure
 * is kept in denied, so later calls throw it again instead of launching another worker.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.ServiceProcess;
using App;
using App.Text;
using App2;
using RustCompanion;

namespace TweakGuard
{
    /// <summary>
    /// Brokers administrator-required changes. It opens its own unpredictable pipe
    /// with an ACL naming the requesting NT identity and the administrators group, then
    /// verifies the elevated process before accepting a narrow whitelist of service operations.
    /// </summary>
    sealed class ElevatedChannel : IDisposable
    {
        /// <summary>
        /// Fixed at construction; when true, every request is handled in-process and no pipe is
        /// opened.
        /// </summary>
        readonly bool elevated;
        readonly Action connectWorker;
        readonly Action<OptimizationRecord, string, string> localWrite;
        readonly Action<OptimizationRecord, string, string> remoteWrite;
        /// <summary>
        /// Set only after connectWorker returns without throwing.
        /// </summary>
        bool connected;
        NamedPipeServerStream channel;
        BinaryReader reader;
        BinaryWriter writer;
        /// <summary>
        /// Holds the first connection failure message; once set, EnsureConnected throws it on every
        /// call.
        /// </summary>
        string denied;
        /// <summary>
        /// Set only inside an authorized worker; OtherAccount is true when the requesting SID
        /// differs from the account running the worker.
        /// </summary>
        internal static string RequestingSid { get; private set; }
        internal static bool OtherAccount { get; private set; }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint id);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint id);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint id);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder name, ref int size);

        /// <summary>
        /// Despite its name, this checks the server process of a client pipe. The process image
        /// path must match this application's path, ignoring case, and the process token's user SID
        /// must equal sid. Any failed step returns false.
        /// </summary>
        internal static bool IsClientAuthorized(NamedPipeClientStream pipe, string sid)
        {
            uint serverId;
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverId)) return false;
            using (var process = OpenProcess(4096u, false, serverId))
            {
                // size goes in as the buffer capacity and comes back as the number of characters
                // written.
                var imageName = new StringBuilder(32768);
                var size = imageName.Capacity;
                if (process.IsInvalid || !QueryFullProcessImageName(process, 0u, imageName, ref size) ||
                    !string.Equals(imageName.ToString(), Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                    return false;
                SafeAccessTokenHandle token;
                // The token handle is disposed together with the identity built from it.
                if (!OpenProcessToken(process, 8u, out token)) return false;
                using (token)
                using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
                    return identity.User.Value == sid;
            }
        }

        /// <summary>Connects through an elevated copy of the application unless this process is already elevated.</summary>
        internal ElevatedChannel()
        {
            elevated = ElevationHelper.IsElevated;
            connectWorker = this.Connect;
            localWrite = GpuEntry.WriteRecord;
            remoteWrite = this.SendRecord;
        }

        /// <summary>
        /// Injection seam: the elevation state and the connection, local and remote
        /// write behaviors are supplied explicitly.
        /// </summary>
        internal ElevatedChannel(bool isElevated, Action connect, Action<OptimizationRecord, string, string> writeLocal, Action<OptimizationRecord, string, string> writeRemote)
        {
            elevated = isElevated; connectWorker = connect; localWrite = writeLocal; remoteWrite = writeRemote;
        }
        /// <summary>
        /// Only a ProfileException is recorded in denied, so another exception from an injected
        /// connect leaves the channel unmarked and a later call retries.
        /// </summary>
        void EnsureConnected()
        {
            if (denied != null) throw new ProfileException(denied);
            if (connected) return;
            try { connectWorker(); connected = true; }
            catch (ProfileException ex) { denied = ex.Message; throw; }
        }

        /// <summary>Handles a record locally unless it is of the brokered kind and this process is not elevated; then the elevated worker answers and its answer is validated.</summary>
        public string RequestTweak(OptimizationRecord record)
        {
            // Records of any other kind, or any record when already elevated, are read locally.
            // The brokered kind also needs Target equal to that same string. On the worker side a
            // read failure is sent back in place of the state, and IsValidState then decides
            // whether the reply is returned or thrown.
            if (record.Kind != StringTable.GetCachedString364() || elevated) return GpuEntry.ReadRecord(record);
            if (record.Target != StringTable.GetCachedString364()) throw new InvalidDataException(StringTable.afX());
            EnsureConnected();
            WriteString(writer, StringTable.afx()); writer.Flush();
            var state = ReadString(reader);
            if (!ModuleControl.IsValidState(state)) throw new InvalidOperationException(state);
            return state;
        }

        public void WriteRecord(OptimizationRecord record, string oldValue, string newValue)
        {
            // A local write happens when elevated or when the record needs no elevation; otherwise
            // the write goes through the worker.
            if (elevated || !GpuEntry.RequiresElevation(record)) { localWrite(record, oldValue, newValue); return; }
            EnsureConnected();
            remoteWrite(record, oldValue, newValue);
        }
        /// <summary>
        /// Sends nine fields in the exact order RunWorker reads them, with Kind first so it serves
        /// as the command word. Null fields are sent as the cached string. A reply of length zero
        /// means success; any other reply is thrown as the error.
        /// </summary>
        void SendRecord(OptimizationRecord record, string oldValue, string newValue)
        {
            foreach (var field in new[] { record.Kind, record.Target, record.Name, record.Before, record.After, record.Identity, record.Scope, oldValue, newValue })
                WriteString(writer, field ?? StringTable.GetCachedString38());
            writer.Flush();
            var error = ReadString(reader); if (error.Length > 0) throw new InvalidOperationException(error);
        }
        /// <summary>
        /// Sends the command, the count, then five values per update, with Revision as a raw Int32.
        /// The reply must hold 1 to 1024 lines, which are joined with newlines.
        /// </summary>
        internal string RequestUpdates(DriverUpdate[] updates)
        {
            if (elevated) return DriverCatalog.BuildSummary(updates);
            EnsureConnected();
            WriteString(writer, StringTable.afY());
            writer.Write(updates.Length);
            foreach (var update in updates) { WriteString(writer, update.Id); WriteString(writer, update.Version); WriteString(writer, update.Update.Identity); writer.Write(update.Update.Revision); WriteString(writer, update.Update.AcceptedTerms); }
            writer.Flush();
            var count = reader.ReadInt32();
            if (count < 1 || count > 1024) throw new InvalidDataException(StringTable.afy());
            var lines = new string[count];
            for (var i = 0; i < count; i++) lines[i] = ReadString(reader);
            return string.Join(Environment.NewLine, lines);
        }
        /// <summary>
        /// Each entry needs a GUID identity in the expected format, a non-negative revision and a
        /// non-empty id, or the whole request throws. The identity is rebuilt from the parsed Guid.
        /// A failing BuildSummary becomes a prefixed message, so at least one line is always sent.
        /// </summary>
        static void ServeUpdates(BinaryReader input, BinaryWriter output)
        {
            var count = input.ReadInt32();
            if (count < 1 || count > 256) throw new InvalidDataException(StringTable.afZ());
            var updates = new DriverUpdate[count];
            for (var i = 0; i < count; i++)
            {
                var id = ReadString(input);
                var version = ReadString(input);
                var identity = ReadString(input);
                Guid parsedIdentity;
                var revision = input.ReadInt32();
                var acceptedTerms = ReadString(input);
                if (!Guid.TryParseExact(identity, StringTable.YN(), out parsedIdentity) || revision < 0 || id.Length == 0) throw new InvalidDataException(StringTable.afz());
                updates[i] = new DriverUpdate { Id = id, Version = version, Update = new UpdateInfo { Identity = parsedIdentity.ToString(), Revision = revision, AcceptedTerms = acceptedTerms } };
            }
            string summary;
            try { summary = DriverCatalog.BuildSummary(updates); } catch (Exception ex) { summary = StringTable.GetCachedString36() + ex.GetBaseException().Message; }
            // The line count is the number of split pieces; for example, a summary containing two
            // separators is sent as three lines.
            var lines = summary.Split(new[] { StringTable.GetCachedString131(), StringTable.GetCachedString11() }, StringSplitOptions.None);
            output.Write(lines.Length);
            foreach (var line in lines) WriteString(output, line);
            output.Flush();
        }
        /// <summary>
        /// Does nothing if a channel already exists. The GUID pipe name differs on every
        /// connection.
        /// </summary>
        void Connect()
        {
            if (channel != null) return;
            var sid = GpuEntry.CurrentUserSid();
            var pipeId = Guid.NewGuid().ToString(StringTable.GetCachedString99());
            var security = new PipeSecurity();
            // Drops inherited rules, so only the two rules below apply.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            try
            {
                channel = new NamedPipeServerStream(StringTable.aGA() + pipeId, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
                // Listening starts before the worker is launched, so the pipe is already waiting
                // when the worker connects.
                var pending = channel.BeginWaitForConnection(null, null);
                using (var worker = Process.Start(new ProcessStartInfo(Application.ExecutablePath, StringTable.aGa() + sid + StringTable.of() + pipeId) { UseShellExecute = true, Verb = StringTable.GetCachedString70(), WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }))
                {
                    if (worker == null) throw new InvalidOperationException(StringTable.aGB());
                    // Gives up after 8000 ms and raises a TimeoutException, which the catch below
                    // turns into a ProfileException.
                    using (pending.AsyncWaitHandle) { if (!pending.AsyncWaitHandle.WaitOne(8000)) throw new System.TimeoutException(StringTable.aGb()); channel.EndWaitForConnection(pending); }
                    uint clientId;
                    // Rejects any client whose process id differs from the launched worker, even
                    // if it passed the ACL.
                    if (!GetNamedPipeClientProcessId(channel.SafePipeHandle, out clientId) || clientId != (uint)worker.Id) throw new InvalidOperationException(StringTable.aGC());
                }
                // Both wrappers leave the stream open; the channel is disposed on its own in
                // Dispose.
                reader = new BinaryReader(channel, Encoding.UTF8, true); writer = new BinaryWriter(channel, Encoding.UTF8, true);
            }
            catch (Win32Exception ex) { denied = ElevationHelper.IsUserCancelled(ex.NativeErrorCode) ? StringTable.Ov() : StringTable.aGc() + ex.Message; Dispose(); throw new ProfileException(denied); }
            catch (Exception ex) { denied = ex.Message; Dispose(); throw new ProfileException(denied); }
        }

        /// <summary>Elevated endpoint. Connects to the requesting process's pipe, checks that the peer is this application running as the given account, and serves requests until told to stop.</summary>
        public static int RunWorker(string sid, string pipeId)
        {
            Guid parsedPipeId;
            // Exit codes: 0 after the stop command, 1 on I/O errors or timeouts, 5 when not
            // elevated, given a malformed pipe id, failing the peer check, or hitting Win32 or
            // argument errors.
            if (!ElevationHelper.IsElevated || !Guid.TryParseExact(pipeId, StringTable.GetCachedString99(), out parsedPipeId)) return 5;
            try
            {
                using (var pipe = new NamedPipeClientStream(StringTable.LoadText569(), StringTable.aGA() + pipeId, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification))
                {
                    // Waits up to 6000 ms; a timeout ends the worker with 1.
                    pipe.Connect(6000);
                    if (!IsClientAuthorized(pipe, sid)) return 5;
                    // Set only after the peer check passes, so code running in the worker sees a
                    // verified SID.
                    RequestingSid = sid; OtherAccount = sid != GpuEntry.CurrentUserSid();
                    using (var input = new BinaryReader(pipe, Encoding.UTF8, true))
                    using (var output = new BinaryWriter(pipe, Encoding.UTF8, true))
                        for (;;)
                        {
                            var command = ReadString(input);
                            if (command == StringTable.GetCachedString38()) return 0;
                            // A state read failure is sent back as text, and the loop continues.
                            if (command == StringTable.afx()) { string state; try { state = ModuleControl.ReadState(); } catch (Exception ex) { state = ex.GetBaseException().Message; } WriteString(output, state); output.Flush(); continue; }
                            if (command == StringTable.afY()) { ServeUpdates(input, output); continue; }
                            // Any other command word is taken as the Kind of a write record,
                            // followed by eight more strings.
                            var record = new OptimizationRecord { Kind = command, Target = ReadString(input), Name = ReadString(input), Before = ReadString(input), After = ReadString(input), Identity = ReadString(input), Scope = ReadString(input) };
                            var oldValue = ReadString(input);
                            var newValue = ReadString(input);
                            var error = StringTable.GetCachedString38();
                            try
                            {
                                // The GUI already has an exact old/new plan. The receiver accepts only the service's
                                // own current or desired state as the "before" state, which lets an undo use the same
                                // narrow broker without allowing arbitrary service reconfiguration.
                                var allowed = GpuEntry.RequiresElevation(record) && record.Before != record.After && (oldValue == record.Before && newValue == record.After || oldValue == record.After && newValue == record.Before);
                                // Example: with Before "A" and After "B", only old A to new B or
                                // old B to new A is allowed; Before equal to After is refused.
                                if (!allowed) throw new InvalidDataException(StringTable.aGD());
                                GpuEntry.WriteRecord(record, oldValue, newValue);
                            }
                            catch (Exception ex) { error = ex.Message; }
                            WriteString(output, error); output.Flush();
                        }
                }
            }
            catch (IOException) { return 1; } catch (System.TimeoutException) { return 1; }
            catch (Win32Exception) { return 5; } catch (ArgumentException) { return 5; }
        }
        /// <summary>
        /// The cap applies to the encoded bytes, so 6000 three-byte characters (18000 bytes) are
        /// rejected even though they are under 16384 characters.
        /// </summary>
        static void WriteString(BinaryWriter output, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length > 16384) throw new InvalidDataException(StringTable.aGd());
            output.Write(bytes.Length); output.Write(bytes);
        }
        static string ReadString(BinaryReader input)
        {
            // A negative or oversized length is rejected before any buffer is allocated.
            var length = input.ReadInt32();
            if (length < 0 || length > 16384) throw new InvalidDataException(StringTable.aGE());
            var bytes = input.ReadBytes(length);
            // A short read means the pipe closed mid-message.
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }
        public void Dispose()
        {
            // Sends the stop string so the worker exits with 0. Errors are ignored because the
            // pipe may already be broken. When called from Connect's catch, the writer is still
            // null and only the channel is released.
            if (writer != null) { try { WriteString(writer, StringTable.GetCachedString38()); writer.Flush(); } catch (IOException) { } catch (ObjectDisposedException) { } writer.Dispose(); writer = null; }
            if (reader != null) { reader.Dispose(); reader = null; }
            if (channel != null) { channel.Dispose(); channel = null; }
        }
    }
}
