/*
 * Obtains a push notification channel URI for an app ID given on the command line and prints it,
 * with a separate exit code for each failure. Before Main runs, a module initializer points the
 * Windows App SDK runtime at the application directory and loads it. Main then installs any
 * bundled runtime MSIX packages the user lacks and registers with the push manager. It either
 * exits at once on push activation or creates the channel. Asynchronous WinRT operations are
 * awaited by blocking on a ManualResetEventSlim with a timeout.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.PushNotifications;
using Windows.Foundation;
using Windows.Management.Deployment;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            EnsurePushRuntime();
            if (!PushNotificationManager.IsSupported()) return 2;

            PushNotificationManager push = PushNotificationManager.Default;
            // Each received push is acknowledged by completing its deferral at once, and its
            // payload is never read.
            push.PushReceived += (_, received) => received.GetDeferral().Complete();
            push.Register();

            var activated = AppInstance.GetCurrent().GetActivatedEventArgs();
            // A launch caused by a push only needs the registration cycle, so it unregisters and
            // exits with 0 before the arguments are checked.
            if (activated.Kind == ExtendedActivationKind.Push) { push.Unregister(); return 0; }
            // Exactly two arguments are accepted, e.g. --channel followed by a GUID; Guid.Parse
            // throws on a malformed value, which the catch turns into exit code 1.
            if (args.Length != 2 || args[0] != "--channel") return 3;

            Guid appId = Guid.Parse(args[1]);
            IAsyncOperationWithProgress<PushNotificationCreateChannelResult, PushNotificationCreateChannelStatus> operation =
                push.CreateChannelAsync(appId);
            var completed = new ManualResetEventSlim();
            operation.Completed = (_, _) => completed.Set();
            // Completed can fire on another thread, so the wait caps the operation at 45 seconds
            // and cancels it on timeout.
            if (!completed.Wait(TimeSpan.FromSeconds(45))) { operation.Cancel(); return 4; }

            PushNotificationCreateChannelResult result = operation.GetResults();
            if (result.Status != PushNotificationChannelStatus.CompletedSuccess) return 5;
            Console.WriteLine(result.Channel.Uri.ToString());
            push.Unregister();
            return 0;
        }
        catch { return 1; }
    }

    /// <summary>
    /// Throws when the runtime folder is missing or when any install fails or times out, which Main
    /// reports as exit code 1.
    /// </summary>
    private static void EnsurePushRuntime()
    {
        string runtime = Path.Combine(AppContext.BaseDirectory, "runtime");
        if (!Directory.Exists(runtime)) throw new InvalidOperationException();

        var manager = new PackageManager();
        // The sort key is ascending: a path containing none of the markers gets 0 and installs
        // first, then DDLM (1), Main (2) and Singleton (3). A path containing both Main and
        // Singleton gets 3, because Singleton is tested first.
        foreach (string path in Directory.GetFiles(runtime, "*.msix")
            .OrderBy(path => path.Contains("Singleton") ? 3 : path.Contains("Main") ? 2 : path.Contains("DDLM") ? 1 : 0))
        {
            string name, publisher;
            Version required;
            using (ZipArchive archive = ZipFile.OpenRead(path))
            using (Stream stream = archive.GetEntry("AppxManifest.xml")!.Open())
            {
                XElement identity = XDocument.Load(stream).Root!.Elements().First(e => e.Name.LocalName == "Identity");
                name = (string)identity.Attribute("Name")!;
                publisher = (string)identity.Attribute("Publisher")!;
                required = Version.Parse((string)identity.Attribute("Version")!);

                if (manager.FindPackagesForUser("").Any(p => p.Id.Name == name && p.Id.Publisher == publisher &&
                    new Version(p.Id.Version.Major, p.Id.Version.Minor, p.Id.Version.Build, p.Id.Version.Revision) >= required))
                    continue;

                IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation =
                    manager.AddPackageAsync(new Uri(path), null, DeploymentOptions.None);
                var completed = new ManualResetEventSlim();
                operation.Completed = (_, _) => completed.Set();
                if (!completed.Wait(TimeSpan.FromSeconds(30))) { operation.Cancel(); throw new InvalidOperationException(); }
                // A null ExtendedErrorCode makes the lifted comparison false, so only a negative
                // HRESULT counts as a failure.
                if (operation.GetResults().ExtendedErrorCode?.HResult < 0) throw new InvalidOperationException();
            }
        }
    }
}

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // These variables carry the application directory and this process's ID, formatted
            // with the invariant culture, and are set before the runtime DLL is loaded.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }

    internal static class NativeMethods
    {
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal class AutoInitialize
    {
        /// <summary>
        /// ModuleInitializer makes this run when the module loads, ahead of Main.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
