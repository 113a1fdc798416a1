// The example of SP.Fenvevan.Core: runs the library on a package configuration as its console tool
// would. Usage: Deploy CONFIG.json [uninstall | analysis FILE]
using Newtonsoft.Json;
using NLog;
using SP.Fenvevan.Core;
using SP.Fenvevan.Core.Models;
using System;
using System.IO;

// The library logs through NLog, which prints nothing without a configuration.
NLog.LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(LogLevel.Info).WriteToConsole("${level:uppercase=true}: ${message}"));

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Deploy CONFIG.json [uninstall | analysis FILE]");
    return 2;
}
var config = JsonConvert.DeserializeObject<PackageConfiguration>(File.ReadAllText(args[0]));
var manager = new PackageManager(config);
bool ok;
switch (args.Length > 1 ? args[1] : "deploy")
{
    case "uninstall":
        ok = Step("Uninstall", () => manager.Uninstall(false, false));
        break;
    case "analysis":
        ok = Step("Analysis", () => manager.CreateAnalysis(args[2]));
        break;
    default:
        ok = Step("Validate package", () => { if (!manager.ValidatePackage()) throw new SPFenvevanException("Package is not valid"); })
            && Step("Sync files", () => manager.SyncFiles())
            && Step("Inject files", () => manager.InjectFiles())
            && Step("Enable and disable features", () => manager.DisableEnableFeatures(false));
        break;
}
foreach (var operation in manager.GetOperations())
    Console.WriteLine(operation.Type + " " + operation.FileName + (operation.SiteName != null ? " on " + operation.SiteName : ""));
return ok ? 0 : 1;

// Runs a step in a block of the console logger, which ends FAIL with the exception when it throws.
static bool Step(string text, Action step)
{
    using (var block = new LogBlock(text))
    {
        try
        {
            step();
            return true;
        }
        catch (Exception ex)
        {
            block.Error(ex);
            return false;
        }
    }
}
