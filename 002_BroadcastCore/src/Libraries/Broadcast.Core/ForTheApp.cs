using System.Text.Json;
namespace Broadcast.Core;

public enum ConnectOrigin { Window, Flyout }

public enum ConnectStage { Choosing, Connected }

/// <summary>What a service tile shows</summary>
public enum SignInState { SignedIn, NeedsSignIn }

public enum OnboardingStep { Email, Code, Services }

public enum PanelPage { Home, Results, Show, Movie }

public enum PanelTab { Now, Library }

public enum TitleType { Movie, Show }

public enum SignInStep { SigningIn, Finishing, NeedsMyDisney, Checking, NotSignedInYet }

public enum RecorderStatus { Ready, Recording, NeedsYou }

/// <summary>Why the recorder isn't running</summary>
public enum EngineHold { CoolingDown, LowPower }
