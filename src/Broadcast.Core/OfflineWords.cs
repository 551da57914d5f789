/*
 * Names the five states an offline copy can be in, and keeps every offline string the panel shows
 * as a constant, so the wording lives in one place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Broadcast.Core;

public enum OfflineState { Queued, Saving, Saved, Failed, Expired }

/// <summary>Everything the panel says about offline lives here.</summary>
public static class OfflineWords
{
    public const string Save       = "Save to PC";
    public const string Section    = "On This PC";
    /// <summary>
    /// Section is the title-cased heading, and OnThisPc is the same words in sentence case.
    /// </summary>
    public const string OnThisPc   = "On this PC";
    public const string Saved      = "Saved";
    public const string Remove     = "Remove from PC";
    public const string Retry      = "Try Saving Again";
    public const string Play       = "Play";
    public const string Expired    = "Connect to the internet to watch";
    public const string Failed     = "Couldn't save to PC";
    public const string OfflineNote = "You're offline. Recordings on this PC still play.";
}
