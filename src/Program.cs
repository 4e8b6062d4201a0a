/*
 * Starts the process as a single-instance host that can run as a Windows service or a systemd
 * unit. A named mutex is checked first; if it already exists, the run logs an error and exits with
 * code 10 without building the host. Otherwise the generic host runs AppMain through
 * AppHostedService until shutdown, and the mutex handle is released only after RunAsync returns.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarroVia
{
    internal class Program
    {
        static async Task Main(string[] args)
        {
            var instanceMutex = CreateSingleInstanceMutex();

            try
            {
                if (instanceMutex == null)
                {
                    LogManager.GetCurrentClassLogger().Error("Application is already running.");
                    Console.Error.WriteLine("Application is already running.");
                    Environment.ExitCode = 10;
                    return;
                }

                // AddWindowsService and AddSystemd below only take effect when the process is
                // launched by that service manager, so console runs behave as a normal app.
                var builder = Host.CreateApplicationBuilder(args);

                // Windows Service
                builder.Services.AddWindowsService(options =>
                {
                    options.ServiceName = "galrevio.service";
                });

                // Linux systemd
                builder.Services.AddSystemd();

                // Business logic
                builder.Services.AddSingleton<AppMain>();
                builder.Services.AddHostedService<AppHostedService>();

                var host = builder.Build();
                await host.RunAsync();
            }
            finally
            {
                instanceMutex?.Dispose();
            }
        }

        /// <summary>
        /// The mutex is created unowned: only the named object's existence marks a running
        /// instance, so no Release is needed. When createdNew is false the local handle is disposed
        /// and null is returned.
        /// </summary>
        private static Mutex CreateSingleInstanceMutex()
        {
            // The "Global\" prefix makes the name visible across all sessions, on Windows and on
            // Linux alike, so runs from different terminals or a service also exclude each other.
            string mutexName = @"Global\galrevio.service";

            var createdMutex = new Mutex(false, mutexName, out bool createdNew);
            if (createdNew)
            {
                return createdMutex;
            }

            createdMutex.Dispose();
            return null;
        }
    }

    // Hosted wrapper
    internal sealed class AppHostedService : IHostedService
    {
        private readonly AppMain _main;

        public AppHostedService(AppMain main)
        {
            _main = main;
        }

        /// <summary>
        /// Start runs synchronously, so the host does not finish starting until it returns.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                logger.Info("Starting AppMain...");
                _main.Start();
                logger.Info("AppMain started.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to start AppMain.");
                throw; // force host shutdown
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Errors from Stop are logged and swallowed so host shutdown, and the mutex disposal in
        /// Main, still proceed.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                logger.Info("Stopping AppMain...");
                _main.Stop();
                logger.Info("AppMain stopped.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during AppMain.Stop().");
            }

            return Task.CompletedTask;
        }

        static NLog.Logger logger = LogManager.GetCurrentClassLogger();
    }
}
