using System.Text.Json;
namespace Broadcast.Core;

/// <summary>What a service tile shows</summary>
public enum SignInState { SignedIn, NeedsSignIn }

public enum OnboardingStep { Email, Code, Services }

public enum PanelPage { Home, Results, Show, Movie }

public enum PanelTab { Now, Library }

public enum SignInStep { SigningIn, Finishing, NeedsMyDisney, Checking, NotSignedInYet }

/// <summary>Why the recorder isn't running</summary>
public enum EngineHold { CoolingDown, LowPower }
