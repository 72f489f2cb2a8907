/*
 * Gathers the fixed data and small nested types that the view model's other partial files use.
 * These include the persisted per-profile scan settings and the options for reading and writing
 * them as JSON, a colour palette for DAW project tracks, and a shared HTTP client for images.
 * There is also a keyword table for suggesting plugin categories, a tree record for grouping
 * products in a DAW project, and snapshot records for undo, redo and navigation state.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PluginBrowser.Data;
using PluginBrowser.Models;

namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Per-profile scan locations, persisted as JSON. Profile keys match case-insensitively, so
    /// "Windows" and "windows" address the same entry.
    /// </summary>
    private sealed class ScanSettings
    {
        /// <summary>
        /// Holds one root folder string per profile. Setting a key that already exists replaces its
        /// folder.
        /// </summary>
        public Dictionary<string, string> RootFoldersByProfile { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds a list of extra scan locations per profile, so one profile can have any number of
        /// custom folders, including none.
        /// </summary>
        public Dictionary<string, List<string>> CustomLocationsByProfile { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reading fills the dictionaries that ScanSettings creates, so they keep their ignore-case
    /// comparer.
    /// </summary>
    private static readonly JsonSerializerOptions ScanSettingsJsonOptions = new()
    {
        WriteIndented = true,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
    };

    /// <summary>
    /// Holds eight colours as "#rrggbb" hex strings, and each name comment gives the colour's hue.
    /// </summary>
    private static readonly string[] DawProjectTrackColors =
    [
        "#d92e23", // Red
        "#009d46", // Green
        "#44c8fe", // Cyan
        "#739813", // Olive
        "#c79d5b", // Tan
        "#7d63d8", // Purple
        "#ff5a36", // Orange
        "#2ba3a3"  // Teal
    ];

    /// <summary>
    /// One client is created once and reused for every image request. Any request that runs longer
    /// than 20 seconds is cancelled and throws.
    /// </summary>
    private static readonly HttpClient ImageHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Each rule pairs a category path, such as "Effects / Reverb", with lowercase keyword strings
    /// and a short label. Some keywords keep a leading or trailing space, such as " eq" or "amp ",
    /// as part of the string. The keywords "sub lab" and "sublab*" appear in both the Synths and
    /// Bass rules, so the same text is listed under two categories.
    /// </summary>
    private static readonly CategorySuggestionRule[] CategorySuggestionRules =
    [
        new("Effects / Reverb", ["reverb", "verb", "room", "plate", "hall", "shimmer", "blackhole", "raum", "valhalla", "vintageverb", "supermassive", "pro-r", "crystalline", "adaptiverb"], "reverb"),
        new("Effects / Delay", ["delay", "echo", "repeater", "timeless", "echoboy", "h-delay", "replika", "comeback kid", "diffuse"], "delay"),
        new("Effects / EQ", [" eq", "eq ", "-eq", "equalizer", "pro-q", "kirchhoff", "smart:eq", "mautoequalizer", "scaler eq", "slickeq", "nova"], "EQ"),
        new("Effects / Compression", ["compressor", "compression", "la-2a", "1176", "distressor", "pro-c", "presswerk", "cla-76", "dc8c", "kotelnikov"], "compression"),
        new("Effects / Saturation", ["saturat", "exciter", "tube", "tape", "warmth", "color", "saturn", "radiator", "fresh air", "vsm", "warmer"], "saturation or color"),
        new("Effects / Drive / Distortion", ["distortion", "distort", "overdrive", "drive", "fuzz", "bitcrush", "bit crush", "crusher", "decimator", "thermal", "decapitator", "trash", "rift", "scream", "shred", "ampbox"], "drive or distortion"),
        new("Effects / Modulation", ["chorus", "flanger", "phaser", "tremolo", "vibrato", "rotary", "ensemble", "microshift", "dimension"], "modulation"),
        new("Effects / Granular", ["granular", "grain", "portal", "fragments", "granulizer", "emergence", "crusher-x", "granite"], "granular processing"),
        new("Effects / Multi-FX", ["multi-fx", "multi fx", "finisher", "effect rack", "shaperbox", "infiltrator", "turnado", "looperator", "movement"], "multi-effect"),
        new("Effects / Utility", ["utility", "gain", "trim", "tuner", "polarity", "routing", "midi monitor"], "utility"),
        new("Instruments / Synths", ["synth", "serum", "massive x", "diva", "pigments", "vital", "repro", "analog lab", "phase plant", "spire", "dune", "omnisphere", "sub lab", "sublab*"], "synth"),
        new("Instruments / Samplers", ["sampler", "kontakt", "falcon", "sampletank", "sforzando", "decent sampler", "halion", "arcade"], "sampler"),
        new("Instruments / Drums", ["drum", "beatmaker", "battery", "superior drummer", "addictive drums", "ezdrummer", "atlas", "kick", "snare"], "drums"),
        new("Instruments / Bass", ["bass", "sub lab", "sublab*", "modo bass"], "bass"),
        new("Instruments / Guitar", ["guitar", " amp", "amp ", "cabinet", "pedal", "amplitube", "guitar rig", "bias fx", "neural dsp", "archetype"], "guitar tools"),
        new("Instruments / Orchestral", ["orchestra", "strings", "brass", "woodwind", "choir", "spitfire", "cinematic studio", "orchestral tools"], "orchestral instruments"),
        new("Mastering / Limiting", ["limiter", "maximizer", "clipper", "ozone", "pro-l", "elephant", "limitless", "loudmax"], "limiting or mastering"),
        new("Mastering / Metering", ["meter", "analyzer", "spectrum", "loudness", "insight", "youlean", "span", "levels"], "metering"),
        new("MIDI / Composition / Chord Tools", ["chord", "scaler", "captain", "harmony", "mixed in key", "chordjam", "instachord"], "chord or harmony tools"),
        new("MIDI / Composition / Sequencers", ["sequencer", "sequence", "step", "hy-seq", "stochas", "phrasebox"], "sequencing"),
        new("MIDI / Composition / Arpeggiators", ["arp", "arpeggiator", "riffer"], "arpeggiation"),
        new("Sound Design / Spectral", ["spectral", "morph", "vocoder", "morphing", "specops", "silo"], "spectral processing"),
        new("Sound Design / Glitch", ["glitch", "stutter", "buffer", "effectrix", "gross beat", "permut8"], "glitch processing"),
        new("Sound Design / Texture", ["texture", "ambient", "atmosphere", "padshop", "paulxstretch"], "texture tools")
    ];

    /// <summary>
    /// Forms a tree, because Children holds more groups of the same type. Each node carries its own
    /// products next to its nested groups.
    /// </summary>
    private sealed record DawProjectGroup(
        string Name,
        IReadOnlyList<PluginProduct> Products,
        IReadOnlyList<DawProjectGroup> Children);

    /// <summary>
    /// Keeps a deleted category's original Id, its parent's Id and its name, which is enough to
    /// recreate it in the same place with the same identity.
    /// </summary>
    private sealed record DeletedCategorySnapshot(Guid Id, Guid? ParentId, string Name);
    /// <summary>
    /// Records one product-to-category link that was removed, as a pair of Ids.
    /// </summary>
    private sealed record RemovedCategoryAssignmentSnapshot(Guid ProductId, Guid CategoryId);
    /// <summary>
    /// Pairs a readable description with two delegates, one that reverses a change and one that
    /// applies it again.
    /// </summary>
    private sealed record UndoAction(string Description, Action Undo, Action Redo);
    /// <summary>
    /// Captures which inspector context was shown and the Ids selected in it. Each Id is nullable,
    /// so a snapshot can leave any of them unset.
    /// </summary>
    private sealed record NavigationSnapshot(InspectorContextKind Kind, Guid? CategoryId, Guid? SceneNodeId, Guid? DeckNodeId, Guid? ProductId, ProductListSource ProductListSource);

    private sealed class DawProjectIdGenerator
    {
        /// <summary>
        /// Starts at zero and only ever grows, so a fresh generator begins again from "id0".
        /// </summary>
        private int _nextId;

        public string Next()
        {
            // The post-increment returns the current value before adding one. The first call
            // yields "id0" and the next "id1", so ids are unique only within a single generator.
            return $"id{_nextId++}";
        }
    }

    /// <summary>
    /// Wraps the id string of one track.
    /// </summary>
    private sealed record DawProjectTrackLane(string TrackId);
}
