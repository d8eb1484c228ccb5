/*
 * Runs a JavaScript stylesheet with the Jint engine and collects what it builds. Load executes the
 * script and reads the global STYLESHEET object. It calls that object's optional settings function
 * with a builder that fills a settings list, then its required main function with a
 * StylesheetBuilder that fills a stylesheet made by the factory. The stylesheet and settings list
 * are returned together, and JavaScript errors are logged with their source position and rethrown.
 */
using DynamicModel.Idm;
using Acornima.Ast;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Runtime;
using Jint.Runtime.Debugger;
using System.Collections.Concurrent;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Stylesheets.Builder;
using Peltafen.Project.JsLoader.Builder;
using ILogger = Serilog.ILogger;


namespace Peltafen.Core.Stylesheets;

public class JsStylesheetLoader
{
    /// <summary>
    /// Static, so the logger passed to the second constructor replaces it for every instance, not
    /// just the one being built.
    /// </summary>
    public static ILogger Logger = global::Serilog.Log.ForContext("SourceContext", "JsLoader");

    public StylesheetBuilderOptions StylesheetBuilderOptions { get; set; } = new StylesheetBuilderOptions();

    public JsStylesheetLoader(IFactory factory, StylesheetDebugInfo? debugInfo = null)
    {
        this.Factory = factory;
        this.DebugInfo = debugInfo;
    }

    public JsStylesheetLoader(IFactory factory, ILogger logger, StylesheetDebugInfo? debugInfo = null) : this(factory, debugInfo)
    {
        Logger = logger;
    }

    public StylesheetDebugInfo? DebugInfo { get; }

    public IFactory Factory { get; }


    public (IStylesheet stylesheet, ICollection<StylesheetSetting> settings) LoadFromFile(
        string fileName)
    {
        return Load(File.ReadAllText(fileName), fileName);
    }

    public (IStylesheet stylesheet, ICollection<StylesheetSetting> settings) Load(string data,
        string? sourceName = null)
    {
        var stylesheet = Factory.Create<IStylesheet>();

        // Debug mode is turned on so that the engine raises the debugger Step event handled below.
        var engine = new Engine(options => { options.DebugMode(true); });

        var settings = new List<StylesheetSetting>();
        var settingsBuilder = new StylesheetSettingsBuilder(settings, StylesheetBuilderOptions.SettingsValues, null);

        var builder = new StylesheetBuilder(Factory, stylesheet, StylesheetBuilderOptions);

        Statement? statement = null;

        // Each step stores the current node in statement when it is a Statement. Returning
        // StepMode.Into keeps the engine stepping into every following statement.
        engine.Debugger.Step += (sender, information) =>
        {
            statement = information.CurrentNode as Statement;
            return StepMode.Into;
        };

        builder.TagCreated += (sender, tag) =>
        {

        };

        try
        {
            var result = engine.Execute(data);

            var stylesheetMain = engine.GetValue("STYLESHEET");
            if (stylesheetMain == null)
            {
                throw new KeyNotFoundException("STYLESHEET not found");
            }

            // call settings
            var settingsObj = stylesheetMain.Get(new JsString("settings"));
            // settings is optional and anything that is not a function is skipped, whereas a
            // missing or non-function main below aborts the load.
            if (settingsObj != null && !settingsObj.IsUndefined() && settingsObj is Function)
            {
                engine.Invoke(
                    settingsObj,
                    settingsBuilder
                );
            }

            var mainObj = stylesheetMain.Get(new JsString("main"));
            if (mainObj == null || mainObj.IsUndefined() ||
                mainObj is not Function)
            {
                throw new KeyNotFoundException("STYLESHEET.main not found");
            }



            engine.Invoke(
                mainObj,
                builder
            );
        }
        catch (JavaScriptException ex)
        {
            // Only script errors are logged here. The bare throw rethrows the original exception,
            // and other exceptions, such as the KeyNotFoundException above, pass out unlogged.
            Logger.Error(
                "JavaScript error in \"{sourceName}\" at line {lineNumber} at column {column}: {message}",
                sourceName,
                ex.Location.Start.Line,
                ex.Location.Start.Column,
                ex.Message);
            Logger.Error("JavaScript stack trace: {stackStrace}", ex.StackTrace);
            throw;
        }

        return new ValueTuple<IStylesheet, ICollection<StylesheetSetting>>(stylesheet, settings);
    }
}

#region Debuugging...

public class StylesheetDebugInfo
{
    /// <summary>
    /// Maps each tag to its source info. It defaults to a concurrent dictionary, but the setter
    /// lets callers replace it.
    /// </summary>
    public IDictionary<IStylesheetTag, DebugSourceInfo> Tags { get; set; } =
        new ConcurrentDictionary<IStylesheetTag, DebugSourceInfo>();
}

#endregion
