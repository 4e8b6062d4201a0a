/*
 * Runs the background service. It builds the settings and the exporter, drives periodic export and
 * import from two System.Timers timers, and hosts the HTTP server on its own background thread.
 * Start rereads settings, arms each timer whose interval is positive, runs that timer's first pass
 * immediately and then launches the server; Stop disables both timers and stops the server. Export
 * skips a tick while the exporter reports a pass in progress; import skips while the previous
 * import task is unfinished, and within a pass runs partitions in parallel up to a configured
 * limit. A runtime restart, reachable through a static hook on AdminRequestHandler, stops
 * everything, rebuilds the settings and exporter, and starts again.
 */
using Microsoft.AspNetCore.Http.Features;
using NLog;

namespace GarroVia
{
    using Dapper;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    class AppMain
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static Logger loggerImport = NLog.LogManager.GetLogger("AppMain.ImportService");
        private static Logger loggerExport = NLog.LogManager.GetLogger("AppMain.ExportService");

        /// <summary>
        /// Replaced during a runtime restart. Timer handlers read this field on every tick, so they
        /// always use the current instance.
        /// </summary>
        private ExportService Exporter;
        /// <summary>
        /// The running import pass. StartThreadImport checks it so that two passes never overlap.
        /// </summary>
        public Task taskImport { get; private set; }
        private System.Timers.Timer aTimerExport;
        private System.Timers.Timer aTimerImport;

        private AppSettings appSettings;
        private HttpServer httpServer;
        private Thread threadServer;
        private readonly object restartLock = new object();
        /// <summary>
        /// Read and written only under restartLock, so at most one restart runs at a time.
        /// </summary>
        private bool restartInProgress = false;



        // Конструктор загружает настройки и не требует никакой проверки доступности.
        public AppMain()
        {
            // Errors are logged as fatal and not rethrown, so the instance is returned even when
            // settings or the exporter could not be built.
            try
            {
                logger.Trace("App create");
                appSettings = new AppSettings(Utils.StartPath());
                logger.Trace("ProcessorCount {0}, CountThreadImport {1} ", Environment.ProcessorCount, appSettings.CountThreadImport);

                Exporter = new ExportService(appSettings);

                aTimerExport = new System.Timers.Timer();
                // Handlers are attached only here. A restart reuses these same timers, so they are
                // never wired twice.
                aTimerExport.Elapsed += new ElapsedEventHandler(this.OnTimedExport);

                aTimerImport = new System.Timers.Timer();
                aTimerImport.Elapsed += new ElapsedEventHandler(this.OnTimedImport);

                // Static hook: any call made through it by AdminRequestHandler reaches this
                // instance's RequestRestart, and the last AppMain constructed owns it.
                AdminRequestHandler.RequestRestartAction = RequestRestart;
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, "App create");
            }
        }


        // При запуске приложения будет инициализирован проход и импорт согласно установкам таймера.
        // А так же загружены настройки.
        public void Start()
        {
            try
            {
                // Separate try so that a failure while logging the banner does not stop startup.
                try
                {
                    logger.Info("=======================================");
                    logger.Info("Application Started");
                    logger.Info("Version: {0}", Utils.GetServiceVersion());
                    logger.Info("Path:    {0}", Utils.StartPath());
                    logger.Info("Machine: {0}", Environment.MachineName);
                    logger.Info("User:    {0}", Environment.UserName);
                }
                catch (Exception ex)
                {
                    logger.Fatal(ex, "App Start - about?");
                }

                // Rereads settings.xml, so edits made since construction take effect on every
                // Start.
                appSettings.LoadSettings();
                logger.Info("{0}", ConnectionUtils.GetLogSql(appSettings));
                logger.Info("=======================================");
                
                int intExport = appSettings.IntExport;
                int intImport = appSettings.IntImport;

                // Старт экспорта запускается только если в качестве параметра установлена положительная величина.
                if (intExport > 0)
                {
                    logger.Info("Starting export timer every {0} seconds", intExport);
                    // Seconds to milliseconds, e.g. 300 becomes 300000. The timer first fires only
                    // after one full interval, so the direct call below runs the first pass right
                    // away.
                    aTimerExport.Interval = intExport * 1000;
                    aTimerExport.Enabled = true;
                    OnTimedExport(null, null);
                }

                // Старт импорта запускается только если в качестве параметра установлена положительная величина.
                if (intImport > 0)
                {
                    logger.Info("Starting import timer every {0} seconds", intImport);
                    aTimerImport.Interval = intImport * 1000;
                    aTimerImport.Enabled = true;
                    // Same immediate first run for import.
                    OnTimedImport(null, null);
                }

                // The HTTP server starts even when both timers are off.
                StartHttpServer();
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, "App Start");
            }
        }

        public void Stop()
        {
            try
            {
                logger.Info("App Stop");
                aTimerExport.Enabled = false;
                aTimerImport.Enabled = false;
                StopHttpServer();
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, "App Stop");
            }
        }

        /// <summary>
        /// Does nothing when a server exists and reports itself started. The listener runs on a
        /// dedicated background thread, so it does not keep the process alive on exit.
        /// </summary>
        private void StartHttpServer()
        {
            try
            {
                if (httpServer != null && httpServer.isStarted)
                {
                    return;
                }

                logger.Info($"HTTP server initialization for port: {appSettings.portHttp}");
                httpServer = new HttpServer(appSettings);
                threadServer = new Thread(httpServer.StartListener);
                threadServer.Name = $"Thread HTTP server on port: {appSettings.portHttp}";
                threadServer.IsBackground = true;
                threadServer.Start();
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, "App start HTTP server error");
            }
        }

        private void StopHttpServer()
        {
            try
            {
                logger.Info("App stop HTTP server");
                // Asks the listener to stop, then waits at most 10 seconds for its thread. The
                // references are cleared even if the thread is still running, so the next
                // StartHttpServer builds a fresh server.
                httpServer?.RequestStop();
                if (threadServer != null && threadServer.IsAlive)
                {
                    threadServer.Join(TimeSpan.FromSeconds(10));
                }

                httpServer = null;
                threadServer = null;
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, "App stop HTTP server error");
            }
        }

        /// <summary>
        /// Returns at once; the actual work runs on a pool thread after a one-second delay. A
        /// request that arrives while a restart is in progress is logged and dropped.
        /// </summary>
        public void RequestRestart()
        {
            lock (restartLock)
            {
                if (restartInProgress)
                {
                    logger.Warn("Application runtime restart request ignored because restart is already in progress");
                    return;
                }

                restartInProgress = true;
            }

            try
            {
                Task.Run(() =>
                {
                    try
                    {
                        Thread.Sleep(1000);
                        logger.Info("Application runtime restart started");

                        Stop();
                        Thread.Sleep(1500);
                        // The new exporter starts with its busy flag clear, so a pass still
                        // running must end first, or the next Start would run a second one.
                        while (Exporter.isStarted)
                        {
                            Thread.Sleep(100);
                        }

                        // New settings and a new exporter are built before Start, which reads the
                        // file again. The timers, the restart lock and the import task reference
                        // are kept.
                        appSettings = new AppSettings(Utils.StartPath());
                        Exporter = new ExportService(appSettings);
                        Start();

                        logger.Info("Application runtime restart finished");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Application runtime restart failed");
                    }
                    finally
                    {
                        // Cleared in every outcome, so a later restart request is accepted.
                        lock (restartLock)
                        {
                            restartInProgress = false;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only when the task could not be queued. The flag is reset here because
                // the finally inside the task never runs.
                logger.Error(ex, "Application runtime restart task start failed");
                lock (restartLock)
                {
                    restartInProgress = false;
                }
            }
        }



        //##### EXPORT #####//

        // Функция выполняет действие по расписанию
        private void OnTimedExport(Object source, ElapsedEventArgs e)
        {
            // Elapsed is raised on a pool thread, so ticks can overlap a pass still running; the
            // check in StartThreadExport handles that.
            StartThreadExport();
        }

        // Запускает параллельную задачу вывода.
        public void StartThreadExport()
        {
            try
            {
                // Skipped while the exporter reports a pass running. The pass runs on a new task
                // so the timer thread returns at once; exceptions thrown inside StartExport are
                // not observed here, only errors from queuing the task.
                if (Exporter.isStarted)
                {
                    return;
                }

                loggerExport.Trace("Starting partition export");
                Task.Factory.StartNew(() =>
                {
                    Exporter.StartExport();
                });
            }
            catch (Exception ex)
            {
                loggerExport.Fatal(ex, "App start thread export");
            }
        }



        //##### IMPORT ######//

        // Функция выполняет действие по расписанию
        private void OnTimedImport(System.Object source, System.Timers.ElapsedEventArgs e)
        {
            StartThreadImport();
        }

        // Запускает параллельную задачу ввода.
        public void StartThreadImport()
        {
            try
            {
                // A new pass starts only when none exists yet or the previous one has finished,
                // faulted or been cancelled, since IsCompleted is true in all three cases.
                if (taskImport == null || taskImport.IsCompleted)
                {
                    taskImport = Task.Factory.StartNew(ProcTaskImport);
                }
            }
            catch (Exception ex)
            {
                loggerImport.Fatal(ex, "App task import");
            }
        }

        /// <summary>
        /// Runs one import pass over all active partitions. Settings are read afresh from the file
        /// on each pass, so changes to the connection or thread count apply without a restart. An
        /// error while listing partitions ends the pass and is logged, but a failure inside one
        /// partition's task does not stop the others, because Task.WaitAny returns faulted tasks
        /// without throwing.
        /// </summary>
        private void ProcTaskImport()
        {
            try
            {
                loggerImport.Trace("Checking import tasks...");
                var sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                AppSettings mAppSettings = new AppSettings(Utils.StartPath());
                
                List<Partitions> partitions;

                // Получим список всех активных партиций в базе.
                using (DbConnection connection = ConnectionUtils.GetConnection(mAppSettings))
                {
                    connection.Open();
                    string sql = "select * from partitions where active = @activeTrue";
                    partitions = connection.Query<Partitions>(sql, new { activeTrue = true }).ToList();
                }

                // Если список партиций пуст (база пуста или нет доступа), выходим
                if (partitions == null || partitions.Count == 0)
                {
                    loggerImport.Trace("No active partitions found for import.");
                    return;
                }

                // ends is the last index; curr is the last index already started.
                int ends = partitions.Count - 1;
                int curr = -1;
                var tasks = new List<Task>();

                // Запускаем параллельные процессы ввода по одному на партицию, но не больше чем (N) задач за один проход.
                int taskCount = Math.Min(mAppSettings.CountThreadImport, partitions.Count);
                loggerImport.Trace($"Using {taskCount} import threads");

                for (int i = 0; i < taskCount; i++)
                {
                    curr++;
                    // The partition is passed as the state argument rather than captured, so each
                    // task keeps its own partition even though curr changes later. Each task gets
                    // its own ImportService, but all of them share mAppSettings.
                    Task portionTask = Task.Factory.StartNew(delegate (object param)
                    {
                        Partitions part = param as Partitions;
                        ImportService importService = new ImportService(mAppSettings, part);
                        importService.StartImportPart();
                    }, partitions[curr]);
                    
                    tasks.Add(portionTask);
                    loggerImport.Trace($"Adding (#1) import task for partition '{partitions[curr].name}'");
                }

                // Как только закончился процесс ввода для любой партиции - стартуем следующий (если остались партиции).
                while (tasks.Count > 0)
                {
                    // The array is rebuilt from the list in the same order each time, so the
                    // returned index removes exactly the finished task from the list.
                    int index = Task.WaitAny(tasks.ToArray());
                    tasks.RemoveAt(index);
                    if (curr < ends)
                    {
                        curr++;
                        Task portionTask = Task.Factory.StartNew(delegate (object param)
                        {
                            Partitions part = param as Partitions;
                            ImportService importService = new ImportService(mAppSettings, part);
                            importService.StartImportPart();
                        }, partitions[curr]);
                        
                        tasks.Add(portionTask);
                        loggerImport.Trace($"Adding (#2) import task for partition '{partitions[curr].name}'");
                    }
                }
                loggerImport.Trace($"Checking import tasks finished in {Utils.FrmElapsedTime(sw.Elapsed)}");
            }
            catch (Exception ex)
            {
                loggerImport.Error(ex, "Checking import tasks error");
            }
        }
    }
}
