/*
 * Starts a program on a new pseudo-terminal and hands back the master side as a byte stream. Start
 * opens and unlocks a master, opens its slave by name, sets the window size, and spawns the
 * program with the slave as its controlling terminal and standard streams. It then closes its own
 * slave descriptor. The constructor wraps the master in a FileStream and starts a thread that
 * reaps the child and completes Exit. Resize adjusts the window through the same master handle,
 * and Dispose hangs up the child, sends SIGKILL two seconds later if it is still running, and
 * closes the stream.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SolraZo.Core.Terminal;

// The classic Unix PTY dance — posix_openpt, grantpt/unlockpt, ptsname, ioctl
// TIOCSWINSZ — because System.Diagnostics.Process takes no pseudo-console on
// POSIX and the .NET PtyProcess package would pull a native dependency into the
// Core that the whole project keeps free of.
public sealed partial class Pty : IDisposable
{
    /// <summary>
    /// Owns the master descriptor, which Stream shares; once Stream is disposed the handle is
    /// closed, so Resize's DangerousAddRef throws ObjectDisposedException.
    /// </summary>
    private readonly SafeFileHandle _master;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Exit from running inline on the wait
    /// thread inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<int> _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Flipped from 0 to 1 with Interlocked.Exchange, so only the first Dispose call does any work.
    /// </summary>
    private int _disposed;

    private Pty(SafeFileHandle master, int processId)
    {
        _master = master;
        ProcessId = processId;
        // A buffer size of 0 turns off FileStream buffering, so each write reaches the terminal at
        // once instead of waiting for a flush.
        Stream = new FileStream(master, FileAccess.ReadWrite, bufferSize: 0, isAsync: false);
        // waitpid blocks for the child's whole life; a background thread does not keep this
        // process alive while it waits.
        new Thread(WaitForExit) { IsBackground = true, Name = $"pty wait {processId}" }.Start();
    }

    public int ProcessId { get; }
    public Stream Stream { get; }
    public Task<int> Exit => _exit.Task;

    public static Pty Start(
        string program,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null,
        string? workingDirectory = null,
        int columns = 80,
        int rows = 24)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException();

        // The resolver has to be in place before the first libc call below, or "libc" may fail to
        // load on Linux.
        Native.EnsureResolver();

        int master = Native.posix_openpt(Native.OpenReadWrite | Native.OpenNoControllingTerminal | Native.OpenCloseOnExec);
        if (master < 0)
            throw Failure("posix_openpt");

        // From here the handle owns the descriptor; the catch below disposes it on any failure,
        // including one thrown by Spawn.
        var masterHandle = new SafeFileHandle(master, ownsHandle: true);
        try
        {
            // grantpt and unlockpt have to succeed before the slave named by ptsname can be
            // opened.
            if (Native.grantpt(master) != 0)
                throw Failure("grantpt");
            if (Native.unlockpt(master) != 0)
                throw Failure("unlockpt");

            string slave;
            lock (Native.NameLock)
            {
                // ptsname is specified not to be thread safe; copy it out before
                // anything else in the process can call it again.
                nint name = Native.ptsname(master);
                if (name == 0)
                    throw Failure("ptsname");
                slave = Marshal.PtrToStringUTF8(name)!;
            }

            // The child opens its own copy of the slave by path, so this descriptor is held only
            // until spawning is done; O_NOCTTY keeps it from becoming this process's controlling
            // terminal.
            int slaveFd = Native.open(slave, Native.OpenReadWrite | Native.OpenNoControllingTerminal | Native.OpenCloseOnExecAlways);
            if (slaveFd < 0)
                throw Failure("open");

            try
            {
                // The size is set before the program starts, so it reads the requested columns and
                // rows as soon as it runs.
                SetSize(master, columns, rows);
                int pid = Spawn(program, arguments, environment, workingDirectory, slave);
                return new Pty(masterHandle, pid);
            }
            finally
            {
                // Runs whether or not spawning succeeded; the child's terminal comes from the file
                // action, not from this descriptor.
                Native.close(slaveFd);
            }
        }
        catch
        {
            masterHandle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds spawn attributes and file actions plus NULL-terminated argv and envp arrays, calls
    /// posix_spawn and returns the child's pid; the finally releases every native object and
    /// allocation whether or not the spawn succeeded.
    /// </summary>
    private static unsafe int Spawn(string program, IReadOnlyList<string> arguments, IReadOnlyDictionary<string, string>? environment, string? workingDirectory, string slave)
    {
        // opaque structs behind pointers; sized generously for both libcs
        nint attributes = Marshal.AllocHGlobal(1024);
        nint actions = Marshal.AllocHGlobal(1024);
        nint signals = Marshal.AllocHGlobal(1024);
        var allocated = new List<nint>();
        nint argv = 0, envp = 0;
        // These record which init calls succeeded, so the finally destroys only objects that were
        // initialised.
        bool attributesInitialised = false, actionsInitialised = false;
        try
        {
            // The buffers are zeroed before the init calls fill them in.
            new Span<byte>((void*)attributes, 1024).Clear();
            new Span<byte>((void*)actions, 1024).Clear();
            new Span<byte>((void*)signals, 1024).Clear();
            Check(Native.posix_spawnattr_init(attributes), "posix_spawnattr_init");
            attributesInitialised = true;
            Check(Native.posix_spawn_file_actions_init(actions), "posix_spawn_file_actions_init");
            actionsInitialised = true;

            // A new session, default dispositions for every signal and an empty
            // signal mask, so signals the caller ignores are not inherited; on
            // macOS nothing stays open beyond the descriptors set up below.
            short flags = (short)(Native.SpawnSetSession | Native.SpawnSetSignalDefault | Native.SpawnSetSignalMask | Native.SpawnCloseOthers);
            // One buffer serves both sets: filled with every signal for the defaults, then emptied
            // for the mask.
            Native.sigfillset(signals);
            Check(Native.posix_spawnattr_setsigdefault(attributes, signals), "posix_spawnattr_setsigdefault");
            Native.sigemptyset(signals);
            Check(Native.posix_spawnattr_setsigmask(attributes, signals), "posix_spawnattr_setsigmask");
            Check(Native.posix_spawnattr_setflags(attributes, flags), "posix_spawnattr_setflags");

            // Opened in the new session without O_NOCTTY, the slave becomes the
            // child's controlling terminal and its stdin; stdout and stderr are
            // copies of it.
            Check(Native.posix_spawn_file_actions_addopen(actions, 0, slave, Native.OpenReadWrite, 0), "posix_spawn_file_actions_addopen");
            // Descriptor 0 is the slave opened by the action above, so stdout and stderr end up on
            // the same terminal.
            Check(Native.posix_spawn_file_actions_adddup2(actions, 0, 1), "posix_spawn_file_actions_adddup2");
            Check(Native.posix_spawn_file_actions_adddup2(actions, 0, 2), "posix_spawn_file_actions_adddup2");
            // A null or empty directory adds no chdir action.
            if (workingDirectory is { Length: > 0 })
                try
                {
                    // The _np function may be missing from libc; the call then throws
                    // EntryPointNotFoundException, which is caught below.
                    Check(Native.posix_spawn_file_actions_addchdir_np(actions, workingDirectory), "posix_spawn_file_actions_addchdir_np");
                }
                catch (EntryPointNotFoundException)
                {
                    // Without a chdir action the child starts in the current
                    // working directory.
                }

            // argv[0] is the program itself, so program "ssh" with arguments "-t" and "host" gives
            // argv {"ssh", "-t", "host", NULL}.
            var argvValues = new List<string>(arguments.Count + 1) { program };
            argvValues.AddRange(arguments);
            argv = StringArray(argvValues, allocated);

            var envValues = new List<string>();
            // A null dictionary copies this process's environment; a non-null one replaces it
            // completely, with each entry written as "KEY=value".
            if (environment is null)
                foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
                    envValues.Add($"{entry.Key}={entry.Value}");
            else
                foreach (var pair in environment)
                    envValues.Add($"{pair.Key}={pair.Value}");
            envp = StringArray(envValues, allocated);

            // posix_spawn returns its error number instead of setting errno, and it takes program
            // as a path with no PATH search.
            int error = Native.posix_spawn(out int pid, program, actions, attributes, argv, envp);
            if (error != 0)
                throw new IOException($"{program}: {new Win32Exception(error).Message}", new Win32Exception(error));
            return pid;
        }
        finally
        {
            if (actionsInitialised)
                Native.posix_spawn_file_actions_destroy(actions);
            if (attributesInitialised)
                Native.posix_spawnattr_destroy(attributes);
            // The strings are freed before the arrays that point at them.
            foreach (nint pointer in allocated)
                Marshal.FreeHGlobal(pointer);
            if (argv != 0)
                Marshal.FreeHGlobal(argv);
            if (envp != 0)
                Marshal.FreeHGlobal(envp);
            Marshal.FreeHGlobal(attributes);
            Marshal.FreeHGlobal(actions);
            Marshal.FreeHGlobal(signals);
        }
    }

    /// <summary>
    /// Writes each value as a zero-terminated UTF-8 copy and returns an array of pointers ending in
    /// a NULL slot. Each string pointer goes into strings for the caller to free. For example, "a"
    /// and "bc" give a three-slot array, allocations of 2 and 3 bytes, and a zero last slot.
    /// </summary>
    private static nint StringArray(List<string> values, List<nint> strings)
    {
        nint array = Marshal.AllocHGlobal((values.Count + 1) * IntPtr.Size);
        for (int i = 0; i < values.Count; i++)
        {
            byte[] text = Encoding.UTF8.GetBytes(values[i]);
            nint pointer = Marshal.AllocHGlobal(text.Length + 1);
            Marshal.Copy(text, 0, pointer, text.Length);
            Marshal.WriteByte(pointer, text.Length, 0);
            strings.Add(pointer);
            Marshal.WriteIntPtr(array, i * IntPtr.Size, pointer);
        }
        Marshal.WriteIntPtr(array, values.Count * IntPtr.Size, 0);
        return array;
    }

    /// <summary>
    /// For functions that return an error number directly; Failure covers those that set errno,
    /// read back through GetLastPInvokeError, which needs SetLastError on the import.
    /// </summary>
    private static void Check(int error, string function)
    {
        if (error != 0)
            throw new IOException($"{function}: {new Win32Exception(error).Message}");
    }

    private static IOException Failure(string function)
        => new($"{function}: {new Win32Exception(Marshal.GetLastPInvokeError()).Message}");

    public void Resize(int columns, int rows)
    {
        var lockTaken = false;
        try
        {
            // AddRef keeps a concurrent Dispose from closing the descriptor while ioctl is using
            // it.
            _master.DangerousAddRef(ref lockTaken);
            SetSize((int)_master.DangerousGetHandle(), columns, rows);
        }
        catch (ObjectDisposedException)
        {
            // The browser outliving its shell is normal, not an error.
        }
        finally
        {
            if (lockTaken)
                _master.DangerousRelease();
        }
    }

    /// <summary>
    /// The winsize fields are unsigned 16-bit, so each value is clamped to 1 through 65535; columns
    /// 0 becomes 1, and 70000 becomes 65535.
    /// </summary>
    private static void SetSize(int master, int columns, int rows)
    {
        var size = new Native.WindowSize
        {
            Rows = (ushort)Math.Clamp(rows, 1, ushort.MaxValue),
            Columns = (ushort)Math.Clamp(columns, 1, ushort.MaxValue),
        };
        if (OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            Native.ioctl_apple_arm64(master, Native.SetWindowSize, 0, 0, 0, 0, 0, 0, ref size);
        else
            Native.ioctl(master, Native.SetWindowSize, ref size);
    }

    /// <summary>
    /// Blocks in waitpid and retries only when it is interrupted (EINTR); any other failure leaves
    /// the result at -1. For example, status 0x0100 has signal bits 0 and gives exit code 1, while
    /// status 0x0009 gives 128 + 9 = 137.
    /// </summary>
    private void WaitForExit()
    {
        int result = -1;
        int reaped;
        do
        {
            reaped = Native.waitpid(ProcessId, out int status, 0);
            if (reaped == ProcessId)
            {
                int signal = status & 0x7f;
                result = signal == 0 ? (status >> 8) & 0xff : 128 + signal;
                break;
            }
        } while (reaped < 0 && Marshal.GetLastPInvokeError() == Native.Interrupted);
        _exit.TrySetResult(result);
    }

    /// <summary>
    /// SIGHUP and SIGKILL have these numbers on both Linux and macOS.
    /// </summary>
    private const int SignalHangUp = 1, SignalKill = 9;

    public void Kill() => Signal(SignalHangUp);

    private void Signal(int signal)
    {
        // Once Exit has completed the child has been reaped and its pid may belong to another
        // process, so no signal is sent.
        if (!_exit.Task.IsCompleted)
            Native.kill(ProcessId, signal);
    }

    // SIGKILL would end the process before OpenSSH could strip its raw client
    // mode from the browser-owned terminal.
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        Kill();
        // The delayed SIGKILL goes through Signal, so it is skipped if the child exited during the
        // two seconds.
        _ = Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ => Signal(SignalKill), TaskScheduler.Default);
        try
        {
            // Closes the master descriptor shared with _master.
            Stream.Dispose();
        }
        catch (IOException)
        {
            // Already hung up; the descriptor is gone either way.
        }
    }

    private static partial class Native
    {
        private const string C = "libc";
        public const int OpenReadWrite = 2;

        // O_NOCTTY, O_CLOEXEC, the spawn flags and TIOCSWINSZ are numbered
        // differently on macOS and Linux.
        public static readonly int OpenNoControllingTerminal = OperatingSystem.IsMacOS() ? 0x20000 : 0x0100;
        /// <summary>
        /// OpenCloseOnExec is passed only to posix_openpt and is 0 on macOS; OpenCloseOnExecAlways,
        /// used with open, sets close-on-exec on both systems.
        /// </summary>
        public static readonly int OpenCloseOnExec = OperatingSystem.IsMacOS() ? 0 : 0x080000;
        public static readonly int OpenCloseOnExecAlways = OperatingSystem.IsMacOS() ? 0x01000000 : 0x080000;
        public static readonly bool Mac = OperatingSystem.IsMacOS();
        /// <summary>
        /// One lock for every Start call in the process, since they all share ptsname's result
        /// buffer.
        /// </summary>
        public static readonly object NameLock = new();

        /// <summary>
        /// EINTR is 4 on both Linux and macOS.
        /// </summary>
        public const int Interrupted = 4; // EINTR
        public const int SpawnSetSignalDefault = 0x04;
        public const int SpawnSetSignalMask = 0x08;
        public static readonly int SpawnSetSession = OperatingSystem.IsMacOS() ? 0x400 : 0x80;
        /// <summary>
        /// On Linux this is 0, so no close-others flag is set.
        /// </summary>
        public static readonly int SpawnCloseOthers = OperatingSystem.IsMacOS() ? 0x4000 : 0;
        public static readonly nuint SetWindowSize = unchecked((nuint)(OperatingSystem.IsMacOS() ? 0x80087467u : 0x5414u));
        private static int s_resolver;

        /// <summary>
        /// Laid out like struct winsize: rows, columns, then pixel width and height, which are left
        /// at 0 here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WindowSize
        {
            public ushort Rows;
            public ushort Columns;
            public ushort PixelWidth;
            public ushort PixelHeight;
        }

        [LibraryImport(C)]
        public static partial int close(int fd);

        [LibraryImport(C)]
        public static partial int sigemptyset(nint set);

        [LibraryImport(C)]
        public static partial int sigfillset(nint set);

        [LibraryImport(C)]
        public static partial int posix_spawnattr_init(nint attributes);

        [LibraryImport(C)]
        public static partial int posix_spawnattr_destroy(nint attributes);

        [LibraryImport(C)]
        public static partial int posix_spawnattr_setflags(nint attributes, short flags);

        [LibraryImport(C)]
        public static partial int posix_spawnattr_setsigdefault(nint attributes, nint set);

        [LibraryImport(C)]
        public static partial int posix_spawnattr_setsigmask(nint attributes, nint set);

        [LibraryImport(C)]
        public static partial int posix_spawn_file_actions_init(nint actions);

        [LibraryImport(C)]
        public static partial int posix_spawn_file_actions_destroy(nint actions);

        [LibraryImport(C)]
        public static partial int posix_spawn_file_actions_adddup2(nint actions, int fd, int newFd);

        /// <summary>
        /// SetLastError is on the imports whose failures Failure reports through errno.
        /// </summary>
        [LibraryImport(C, SetLastError = true)]
        public static partial int posix_openpt(int flags);

        [LibraryImport(C, SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int open(string path, int flags);

        [LibraryImport(C, SetLastError = true)]
        public static partial int grantpt(int fd);

        [LibraryImport(C, SetLastError = true)]
        public static partial int unlockpt(int fd);

        [LibraryImport(C, SetLastError = true)]
        public static partial nint ptsname(int fd);

        [LibraryImport(C, SetLastError = true)]
        public static partial int ioctl(int fd, nuint request, ref WindowSize size);

        // ioctl is variadic; on Apple arm64 variadic arguments go on the stack,
        // so six unused register arguments come before the pointer.
        [LibraryImport(C, EntryPoint = "ioctl", SetLastError = true)]
        public static partial int ioctl_apple_arm64(int fd, nuint request, nint r2, nint r3, nint r4, nint r5, nint r6, nint r7, ref WindowSize size);

        [LibraryImport(C, SetLastError = true)]
        public static partial int waitpid(int pid, out int status, int options);

        [LibraryImport(C, SetLastError = true)]
        public static partial int kill(int pid, int signal);

        [LibraryImport(C, SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int posix_spawn_file_actions_addopen(nint actions, int fd, string path, int flags, uint mode);

        [LibraryImport(C, SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int posix_spawn_file_actions_addchdir_np(nint actions, string path);

        /// <summary>
        /// There is no SetLastError here, since the error comes back as the return value and Spawn
        /// reads it from there.
        /// </summary>
        [LibraryImport(C, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int posix_spawn(out int pid, string path, nint actions, nint attributes, nint argv, nint envp);

        // Falls back to the glibc soname on Linux where plain "libc" does not
        // resolve.
        public static void EnsureResolver()
        {
            // Interlocked makes sure only one caller registers, since an assembly can have only
            // one import resolver.
            if (Interlocked.Exchange(ref s_resolver, 1) is not 0)
                return;
            try
            {
                // Returning 0 for any other name, or when neither load works, leaves that import
                // to the runtime's default lookup.
                NativeLibrary.SetDllImportResolver(typeof(Pty).Assembly, static (name, assembly, path) =>
                    name == C
                    && (NativeLibrary.TryLoad(C, assembly, path, out nint handle)
                        || (OperatingSystem.IsLinux() && NativeLibrary.TryLoad("libc.so.6", out handle)))
                        ? handle : 0);
            }
            catch (InvalidOperationException)
            {
                // Fails hard only if something else already claimed resolution
                // for this module, in which case whatever it set up stands.
            }
        }
    }
}
