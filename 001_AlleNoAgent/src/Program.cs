using AlleNo.Agent.Execution;
using AlleNo.Agent.Infrastructure;
using AlleNo.Agent.Inventory;
using AlleNo.Agent.Remote;
using AlleNo.Agent.Workers;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace AlleNo.Agent;

/// <summary>Einstieg: Verb auswerten, sonst den Dienst (Windows-Dienst oder Konsole) starten.</summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Verben: "version" und "unenroll" (CLI), "tray" (Begleitprogramm in der Benutzersitzung); ohne Verb läuft der Dienst.
        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "version":
                return CliCommands.RunVersion();
            case "unenroll":
                return await CliCommands.RunUnenrollAsync();
            case "tray":
#if WINDOWS
                return Companion.TrayCompanion.Run();
#else
                Console.Error.WriteLine("Das Begleitprogramm braucht Windows Forms: unter Linux läuft es als net48-Build unter Mono (001_AlleNoAgent/tray-mono).");
                return 1;
#endif
        }

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = "AlleNo Agent");

        var paths = new AgentPaths(WindowsServiceHelpers.IsWindowsService());
        paths.EnsureDirectories();
        var config = new ConfigProvider(paths);
        if (Enum.TryParse(config.GetLogLevel(), ignoreCase: true, out LogLevel logLevel))
        {
            builder.Logging.SetMinimumLevel(logLevel);
        }

        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton(config);
        builder.Services.AddSingleton<TokenStore>();
        builder.Services.AddSingleton<MachineIdProvider>();
        builder.Services.AddSingleton<IServerApiClient, ServerApiClient>();
        builder.Services.AddSingleton<WmiHardwareCollector>();
        builder.Services.AddSingleton<RegistrySoftwareCollector>();
        builder.Services.AddSingleton<WindowsUpdateCollector>();
        builder.Services.AddSingleton<BitLockerCollector>();
        builder.Services.AddSingleton<InventoryTrigger>();
        builder.Services.AddSingleton<JobQueue>();
        builder.Services.AddSingleton<JobExecutor>();
        builder.Services.AddSingleton<AgentUpdater>();
        builder.Services.AddSingleton<DownloadService>();
        builder.Services.AddSingleton<IInstallerRunner, InstallerRunner>();
        builder.Services.AddSingleton<RemoteAssistClient>();

        builder.Services.AddHostedService<CheckinWorker>();
        builder.Services.AddHostedService<JobRunnerWorker>();
        builder.Services.AddHostedService<InventoryWorker>();
        builder.Services.AddHostedService<WindowsUpdateWorker>();
        builder.Services.AddHostedService<CompanionWorker>();

        await builder.Build().RunAsync();
        return 0;
    }
}
