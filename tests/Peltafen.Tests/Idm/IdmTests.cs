using System.ComponentModel;
using DynamicModel.Idm;
using DynamicModel.Idm.Exceptions;
using DynamicModel.Idm.Json;
using Peltafen.Project;

namespace Peltafen.Tests.Idm;

// Shaped like Peltafen.Core's IWorkspaceMapSettings / IHighlightSettings / IStylesheetSettings.
[IdmEntity]
public interface ITestMapSettings
{
    ITestHighlightSettings HighlightSettings { get; set; }
    IDictionary<string, string> Settings { get; set; }
    double? SunAltitudeAngle { get; set; }
}

[IdmEntity]
public interface ITestHighlightSettings
{
    IList<ITestHighlightItem> Items { get; set; }
    int? MapSaturation { get; set; }
}

[IdmEntity]
public interface ITestHighlightItem
{
    bool IsEnabled { get; set; }
    string DataSource { get; set; }
}

public interface INotAModel
{
    int Value { get; set; }
}

public class IdmTests
{
    private static readonly IFactory Factory = ModelFactory.Create(typeof(IdmTests).Assembly);

    private static ITestMapSettings CreateSettings()
    {
        var settings = Factory.Create<ITestMapSettings>();
        settings.SunAltitudeAngle = 45.5;
        settings.HighlightSettings = Factory.Create<ITestHighlightSettings>();
        settings.HighlightSettings.MapSaturation = 30;
        var item = Factory.Create<ITestHighlightItem>();
        item.IsEnabled = true;
        item.DataSource = "BlockFinder";
        settings.HighlightSettings.Items.Add(item);
        settings.Settings["stylesheet"] = "default";
        return settings;
    }

    [Fact]
    public void ValuesSetReadBack()
    {
        var settings = CreateSettings();
        Assert.Equal(45.5, settings.SunAltitudeAngle);
        Assert.Equal(30, settings.HighlightSettings.MapSaturation);
        Assert.Equal("BlockFinder", Assert.Single(settings.HighlightSettings.Items).DataSource);
        Assert.Equal("default", settings.Settings["stylesheet"]);
        Assert.False(Factory.Create<ITestHighlightItem>().IsEnabled);
    }

    [Fact]
    public void ChangesRaisePropertyChanged()
    {
        var settings = CreateSettings();
        var changed = new List<string?>();
        ((INotifyPropertyChanged)settings).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        settings.SunAltitudeAngle = 10;
        settings.SunAltitudeAngle = 10;
        settings.HighlightSettings.MapSaturation = 50;
        settings.HighlightSettings.Items.Clear();
        Assert.Equal(new[] { "SunAltitudeAngle", "HighlightSettings.MapSaturation", "HighlightSettings.Items[]" }, changed);
    }

    [Fact]
    public void JsonRoundTripKeepsValues()
    {
        var json = Factory.SerializeToJson(CreateSettings());
        var copy = Factory.DeserializeFromJson<ITestMapSettings>(json);
        Assert.Equal(json, Factory.SerializeToJson(copy));
        Assert.Equal("BlockFinder", Assert.Single(copy.HighlightSettings.Items).DataSource);
        Assert.True(copy.HighlightSettings.Items[0].IsEnabled);
        Assert.Equal("default", copy.Settings["stylesheet"]);

        var items = Factory.DeserializeFromJson<IList<ITestHighlightItem>>("[{\"DataSource\":\"Biome\"}]");
        Assert.Equal("Biome", Assert.Single(items).DataSource);
        Assert.Equal("plains", Factory.DeserializeFromJson<IDictionary<int, string>>("{\"1\":\"plains\"}")[1]);
    }

    [Fact]
    public void UnknownInterfaceThrows()
    {
        Assert.Throws<ImplementationNotFoundException>(() => Factory.Create<INotAModel>());
    }
}
