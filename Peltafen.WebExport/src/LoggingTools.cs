/*
 * Writes a world's name and seed to the given Serilog logger. It then adds edition-specific
 * version details by testing the world's properties object against the Java and Bedrock property
 * interfaces.
 */
using Serilog;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.WebExport;

public class LoggingTools
{
	public static void LogWorldInfo(ILogger logger, IWorld world)
	{
		// The named placeholders make Serilog keep each value as a structured property as well as
		// in the message text.
		logger.Information("World name: {levelName}", world.Properties.LevelName);
		logger.Information("World seed: {seed}", world.Properties.RandomSeed);

		if (world.Properties is IJavaWorldProperties propertiesJava)
		{
			logger.Information("World type: {type}", "Java");
			logger.Information("World version name: {versionName}", propertiesJava.VersionName);
			logger.Information("World version id: {versionId}", propertiesJava.VersionId);
			logger.Information("World data version: {dataVersion}", propertiesJava.DataVersion);
		}

		// This check is separate from the Java one, so a properties object implementing both
		// interfaces logs both blocks, and one implementing neither logs only the name and seed.
		if (world.Properties is IBedrockWorldProperties propertiesBedrock)
		{
			logger.Information("World type: {type}", "Bedrock");
			logger.Information("World minimum compatible version: {minVersion}", propertiesBedrock.MinimumCompatibleClientVersion);
			logger.Information("World inventory version: {inventoryVersion}", propertiesBedrock.InventoryVersion);
			logger.Information("World last opened with version: {lastOpenedVersion}", propertiesBedrock.LastOpenedWithVersion);
		}
	}
}
