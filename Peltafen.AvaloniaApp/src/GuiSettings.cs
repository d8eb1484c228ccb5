using System.Runtime.Serialization;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Peltafen.AvaloniaApp;

// The program's settings, kept as JSON in the user's settings folder and saved on each change.
[DataContract]
public partial class GuiSettings : ReactiveObject
{
    /// <summary>
    /// DoNotVerify returns the path even when the folder doesn't exist yet. Save creates it.
    /// </summary>
    public static string DefaultPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Peltafen", "settings.json");

    /// <summary>
    /// These four default to on and the other flags to off. JSON is applied after the constructor,
    /// so keys missing from the file keep these defaults.
    /// </summary>
    public GuiSettings()
    {
        ShowMarkers = true;
        ShowSpawn = true;
        ShowLocalPlayer = true;
        ShowServerPlayers = true;
    }

    // null: all processors
    [Reactive, DataMember] public partial int? ChunkProcessorCount { get; set; }
    [Reactive, DataMember] public partial string? JavaInstallationPath { get; set; }
    [Reactive, DataMember] public partial string? JavaClientJar { get; set; }
    [Reactive, DataMember] public partial string? BedrockVanillaResourcePack { get; set; }
    [Reactive, DataMember] public partial string? HytaleInstallationPath { get; set; }
    [Reactive, DataMember] public partial string? HytaleAssetsZipFile { get; set; }
    [Reactive, DataMember] public partial bool ShowGrid { get; set; }
    [Reactive, DataMember] public partial bool ShowMarkers { get; set; }
    [Reactive, DataMember] public partial bool ShowSpawn { get; set; }
    [Reactive, DataMember] public partial bool ShowLocalPlayer { get; set; }
    [Reactive, DataMember] public partial bool ShowServerPlayers { get; set; }
    [Reactive, DataMember] public partial bool IsSlicerToolbarVisible { get; set; }

    public static GuiSettings Load(string path)
    {
        // A missing file, or JSON that reads as null, gives the defaults.
        var settings = (File.Exists(path) ? JsonConvert.DeserializeObject<GuiSettings>(File.ReadAllText(path)) : null) ?? new GuiSettings();
        // The handler is attached after loading, so loading itself doesn't save. Every change
        // rewrites the whole file.
        settings.PropertyChanged += (_, _) => settings.Save(path);
        return settings;
    }

    public void Save(string path)
    {
        // DefaultPath always has a folder part, so GetDirectoryName isn't null for it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}
