// Stand-ins for what the phone's OS gives a MAUI app, which plain net10.0 lacks: an app-data folder
// (FileSystem), a network that can be switched on and off (Connectivity), the app's and the device's
// facts (AppInfo, DeviceInfo), haptics, and one main (UI) thread with its dispatcher.
// Install() puts them in place through MAUI's internal SetCurrent/SetDefault hooks.
using System.Reflection;
using Microsoft.Maui.Dispatching;

namespace Stubs.Device
{
    public static class Phone
    {
        public static PhoneMainThread MainThread { get; private set; }
        public static PhoneConnectivity Connectivity { get; private set; }
        public static PhoneFileSystem FileSystem { get; private set; }

        /// <summary>Installs the phone's stand-ins; the app keeps its files under <paramref name="dataFolder"/>.</summary>
        public static void Install(string dataFolder)
        {
            MainThread ??= new PhoneMainThread();
            FileSystem = new PhoneFileSystem(dataFolder);
            Connectivity ??= new PhoneConnectivity();
            DispatcherProvider.SetCurrent(new PhoneDispatcherProvider(MainThread));
            SetInternal(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", FileSystem);
            SetInternal(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", Connectivity);
            SetInternal(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
            SetInternal(typeof(DeviceInfo), "SetCurrent", new PhoneDeviceInfo());
            SetInternal(typeof(HapticFeedback), "SetDefault", new PhoneHaptics());
        }

        static void SetInternal(Type type, string method, object implementation) =>
            type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, new[] { implementation });
    }

    /// <summary>The UI thread: one thread that runs posted work in order, with a SynchronizationContext
    /// so that awaits started on it come back to it.</summary>
    public sealed class PhoneMainThread : SynchronizationContext
    {
        readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object)> queue = new();
        readonly Thread thread;
        int busy;

        public PhoneMainThread()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        /// <summary>Work is queued or running on the main thread.</summary>
        public bool IsBusy => Volatile.Read(ref busy) > 0;

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref busy);
            queue.Add((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent)
                d(state);
            else
                RunAsync(() => d(state)).GetAwaiter().GetResult();
        }

        public void Post(Action action) => Post(_ => action(), null);

        /// <summary>Runs the function on the main thread and completes when it (and the task it returns) does.</summary>
        public Task<T> RunAsync<T>(Func<Task<T>> function)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async () =>
            {
                try { done.SetResult(await function()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        public Task RunAsync(Func<Task> function) => RunAsync(async () => { await function(); return true; });

        public Task RunAsync(Action action) => RunAsync(() => { action(); return Task.CompletedTask; });

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                // An exception from posted work is only written to the error output and the loop
                // goes on; on a MAUI device an unhandled exception on the main thread ends the
                // app.
                try { callback(state); }
                catch (Exception e) { Console.Error.WriteLine($"[main thread] {e}"); }
                finally { Interlocked.Decrement(ref busy); }
            }
        }
    }

    sealed class PhoneDispatcherProvider : IDispatcherProvider
    {
        readonly PhoneDispatcher dispatcher;
        public PhoneDispatcherProvider(PhoneMainThread main) => dispatcher = new PhoneDispatcher(main);
        public IDispatcher GetForCurrentThread() => dispatcher;
    }

    sealed class PhoneDispatcher : IDispatcher
    {
        readonly PhoneMainThread main;
        public PhoneDispatcher(PhoneMainThread main) => this.main = main;
        public bool IsDispatchRequired => !main.IsCurrent;
        public bool Dispatch(Action action) { main.Post(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => main.Post(action)); return true; }
        public IDispatcherTimer CreateTimer() => new PhoneTimer(main);
    }

    sealed class PhoneTimer : IDispatcherTimer
    {
        readonly PhoneMainThread main;
        Timer timer;
        public PhoneTimer(PhoneMainThread main) => this.main = main;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;
        public void Start()
        {
            Stop();
            timer = new Timer(_ => main.Post(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }
        public void Stop() { timer?.Dispose(); timer = null; }
    }

    public sealed class PhoneFileSystem : IFileSystem
    {
        public PhoneFileSystem(string dataFolder)
        {
            AppDataDirectory = Directory.CreateDirectory(Path.Combine(dataFolder, "appdata")).FullName;
            CacheDirectory = Directory.CreateDirectory(Path.Combine(dataFolder, "cache")).FullName;
        }
        public string AppDataDirectory { get; }
        public string CacheDirectory { get; }
        /// <summary>
        /// Package files are read from the folder the program runs from, whereas MAUI reads them
        /// from the assets bundled in the app package.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>The phone's network: online until switched off; a switch raises ConnectivityChanged.</summary>
    public sealed class PhoneConnectivity : IConnectivity
    {
        public NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;
        public IEnumerable<ConnectionProfile> ConnectionProfiles => NetworkAccess == NetworkAccess.Internet ? new[] { ConnectionProfile.WiFi } : Array.Empty<ConnectionProfile>();
        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        public void SetOnline(bool online)
        {
            NetworkAccess = online ? NetworkAccess.Internet : NetworkAccess.None;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
        }
    }

    sealed class PhoneAppInfo : IAppInfo
    {
        public string PackageName => "com.warehouse.core";
        public string Name => "Core";
        public string VersionString => "1.0.0";
        public Version Version => new(1, 0, 0);
        public string BuildString => "1";
        /// <summary>
        /// Does nothing here; MAUI opens the app's page in the system settings.
        /// </summary>
        public void ShowSettingsUI() { }
        /// <summary>
        /// Always Light here, whereas MAUI reports the theme the device is set to.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    sealed class PhoneDeviceInfo : IDeviceInfo
    {
        public string Model => "Phone";
        public string Manufacturer => "Stand-in";
        public string Name => "Phone";
        public string VersionString => "14";
        public Version Version => new(14, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    sealed class PhoneHaptics : IHapticFeedback
    {
        /// <summary>
        /// Reports no support, and Perform does nothing, whereas MAUI vibrates on a device that has
        /// haptics.
        /// </summary>
        public bool IsSupported => false;
        public void Perform(HapticFeedbackType type = HapticFeedbackType.Click) { }
    }
}
