using System.Linq;

namespace Broadcast.Core;

// A link into the app through its own URL scheme: open it, or open it to connect one service.
public abstract record AppLink
{
    public const string Scheme = "broadcast-recorder";

    /// <summary>
    /// Only these services make a Connect link; any other name falls back to Open.
    /// </summary>
    private static readonly IReadOnlyList<ServiceId> Services = [.. ServiceId.HomeRecorder, .. ServiceId.AlsoOnComputer];

    // Anything that isn't this app's scheme, or names neither "open" nor "connect", isn't a link; a connect
    // link for a service the app doesn't know just opens the app.
    public static AppLink? Parse(string text)
    {
        // Text that isn't an absolute URI, or uses another scheme, is not a link; the scheme match
        // ignores case.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase))
            return null;
        switch (uri.Host.ToLowerInvariant())
        {
            case "open":
                return new Open();
            case "connect":
                var service = new ServiceId(uri.AbsolutePath.Trim('/').Split('/')[0].ToLowerInvariant());
                return Services.Contains(service) ? new Connect(service) : new Open();
            default:
                return null;
        }
    }

    // Signed out, the link asks for a sign-in first; a connect link for a service that signs in here
    // connects it, and everything else shows the flyout.
    public LinkAction ActionFor(bool signedIn, MeResponse me, IReadOnlyList<ServiceId> supported)
    {
        if (!signedIn) return new LinkAction.SignIn();
        // A Connect link for a service that doesn't sign in here still only shows the flyout.
        return this is Connect connect && ServiceRows.SignsInHere(connect.Service, me, supported)
            ? new LinkAction.ConnectService(connect.Service)
            : new LinkAction.ShowFlyout();
    }

    public sealed record Open : AppLink;

    public sealed record Connect(ServiceId Service) : AppLink;

    public abstract record LinkAction
    {
        public sealed record SignIn : LinkAction;

        public sealed record ShowFlyout : LinkAction;

        public sealed record ConnectService(ServiceId Service) : LinkAction;
    }
}
