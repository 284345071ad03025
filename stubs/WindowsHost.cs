// Stand-in for the Windows App SDK, Windows' package manager and the Windows push notification service.
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.Windows.AppLifecycle;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace Windows.Foundation
{
    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        Action<object, TaskStatus>? Completed { get; set; }
        void Cancel();
        TResult GetResults();
    }

    internal sealed class AsyncOperation<TResult, TProgress>(Func<TResult> work) : IAsyncOperationWithProgress<TResult, TProgress>
    {
        private readonly Task<TResult> task = Task.Run(work);

        public Action<object, TaskStatus>? Completed
        { get; set { field = value; task.ContinueWith(done => value?.Invoke(this, done.Status)); } }
        public void Cancel() { }
        public TResult GetResults() => task.GetAwaiter().GetResult();
    }

    public sealed class Deferral { internal bool Completed; public void Complete() => Completed = true; }
}

namespace Windows.Management.Deployment
{
    public enum DeploymentOptions { None }
    public struct DeploymentProgress;
    public record DeploymentResult(Exception? ExtendedErrorCode);
    public record PackageId(string Name, string Publisher, Version Version);

    public record Package(PackageId Id)
    {
        internal static Package Read(string path)
        {
            using ZipArchive archive = ZipFile.OpenRead(path);
            XElement identity = XDocument.Load(archive.GetEntry("AppxManifest.xml")!.Open()).Descendants().First(e => e.Name.LocalName == "Identity");
            string Get(string name) => (string)identity.Attribute(name)!;
            return new Package(new PackageId(Get("Name"), Get("Publisher"), Version.Parse(Get("Version"))));
        }
    }

    public sealed class PackageManager
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");

        /// <summary>
        /// Ignores the user ID and lists the .msix files under LocalApplicationData\Packages,
        /// unlike Windows, which returns the packages registered for that user.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId) =>
            Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.msix").Select(Package.Read) : [];

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> AddPackageAsync(Uri packageUri, IEnumerable<Uri>? dependencies, DeploymentOptions options) =>
            new AsyncOperation<DeploymentResult, DeploymentProgress>(() =>
            {
                // Ignores the dependencies and options and overwrites any file of the same name,
                // even one with a newer version, where Windows would reject such a downgrade.
                File.Copy(packageUri.LocalPath, Path.Combine(Directory.CreateDirectory(Folder).FullName, Package.Read(packageUri.LocalPath).Id.Name + ".msix"), true);
                return new DeploymentResult(null);
            });
    }
}

namespace Microsoft.Windows.AppLifecycle
{
    public enum ExtendedActivationKind { Launch, Push }
    public record AppActivationArguments(ExtendedActivationKind Kind);

    public sealed class AppInstance
    {
        public static AppInstance GetCurrent() => new();
        public AppActivationArguments GetActivatedEventArgs() => new(Environment.GetCommandLineArgs()
            .Any(arg => arg.StartsWith("----WindowsAppRuntimePushServer:")) ? ExtendedActivationKind.Push : ExtendedActivationKind.Launch);
    }
}

namespace Microsoft.Windows.PushNotifications
{
    public enum PushNotificationChannelStatus { CompletedSuccess }
    public struct PushNotificationCreateChannelStatus;
    public record PushNotificationChannel(Uri Uri);
    public record PushNotificationCreateChannelResult(PushNotificationChannelStatus Status, PushNotificationChannel Channel);

    public sealed class PushNotificationReceivedEventArgs { internal readonly Deferral Deferral = new(); public Deferral GetDeferral() => Deferral; }

    public sealed class PushNotificationManager
    {
        public static PushNotificationManager Default { get; } = new();
        public event EventHandler<PushNotificationReceivedEventArgs>? PushReceived;

        public static bool IsSupported() => new PackageManager().FindPackagesForUser("").Any(p => p.Id.Name.EndsWith(".Singleton"));

        // A handler must acknowledge the push that started the app.
        public void Register()
        {
            if (AppInstance.GetCurrent().GetActivatedEventArgs().Kind != ExtendedActivationKind.Push) return;
            var received = new PushNotificationReceivedEventArgs();
            PushReceived?.Invoke(this, received);
            if (!received.Deferral.Completed) throw new InvalidOperationException();
        }

        public void Unregister() { }

        /// <summary>
        /// Always succeeds with a localhost URI built from the user name and ID, without contacting
        /// the push service as the real call does.
        /// </summary>
        public IAsyncOperationWithProgress<PushNotificationCreateChannelResult, PushNotificationCreateChannelStatus> CreateChannelAsync(Guid remoteId) =>
            new AsyncOperation<PushNotificationCreateChannelResult, PushNotificationCreateChannelStatus>(() => new(
                PushNotificationChannelStatus.CompletedSuccess, new(new Uri($"https://localhost/{Environment.UserName}/{remoteId}"))));
    }
}
