/*
 * Sets up daily log4net file logging and exposes it through Microsoft.Extensions.Logging.
 * Initialize creates the folder, a repository with a unique name, a pattern layout and a
 * date-rolling file appender on the root logger, then returns a provider bound to that repository.
 * The provider's loggers translate ILogger levels into log4net calls, and disposing the provider
 * shuts that repository down.
 */
using System.IO;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Data;

/// <summary>
/// Grava o log em arquivo com log4net, um arquivo por dia (<c>auditor-aaaa-MM-dd.log</c>), em UTF-8 sem BOM.
/// <para>
/// Cada inicialização cria o seu próprio repositório de log, para que inicializações sucessivas no mesmo
/// processo não somem appenders a um mesmo repositório.
/// </para>
/// </summary>
public static class FileLogging
{
    private const string RepositoryName = "JaltaBex";

    private const string Pattern =
        "%date{yyyy-MM-dd HH:mm:ss.fff} %-5level [%thread] %logger - %message%newline%exception";

    public static Log4NetLoggerProvider Initialize(string? folder = null)
    {
        // Sem pasta indicada, usa a pasta padrão de logs.
        folder ??= LogFiles.Folder;
        Directory.CreateDirectory(folder);

        // The Guid keeps the name unique even for a folder used before, since log4net rejects
        // creating a repository under a name that already exists.
        var repository = LogManager.CreateRepository($"{RepositoryName}:{Path.GetFullPath(folder)}:{Guid.NewGuid():N}");

        var layout = new PatternLayout(Pattern);
        // ActivateOptions is needed after the properties are set; only then does log4net apply
        // them.
        layout.ActivateOptions();

        // With StaticLogFileName false, each day's events go straight into the dated name built
        // from the "auditor-" prefix plus DatePattern, whose quoted '.log' is literal text.
        var appender = new RollingFileAppender
        {
            File = Path.Combine(folder, "auditor-"),
            StaticLogFileName = false,
            RollingStyle = RollingFileAppender.RollingMode.Date,
            DatePattern = "yyyy-MM-dd'.log'",
            AppendToFile = true,
            Encoding = new UTF8Encoding(false),
            Layout = layout,
        };
        appender.ActivateOptions();

        var hierarchy = (Hierarchy)repository;
        hierarchy.Root.AddAppender(appender);
        // Level.All at the root lets every event through, so IsEnabled below reports true for
        // every mapped level.
        hierarchy.Root.Level = Level.All;
        // Marks the repository as configured so log4net treats it as ready to log.
        hierarchy.Configured = true;

        return new Log4NetLoggerProvider(repository);
    }
}

/// <summary>Provedor de ILogger sobre um repositório log4net.</summary>
public sealed class Log4NetLoggerProvider : ILoggerProvider
{
    private readonly ILoggerRepository repository;

    public Log4NetLoggerProvider(ILoggerRepository repository) => this.repository = repository;

    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
        => new Log4NetLogger(LogManager.GetLogger(repository.Name, categoryName));

    /// <summary>
    /// Shutting down the repository closes its appender and file, so loggers from this provider
    /// stop writing.
    /// </summary>
    public void Dispose() => repository.Shutdown();

    private sealed class Log4NetLogger(ILog log) : Microsoft.Extensions.Logging.ILogger
    {
        /// <summary>
        /// Scopes are not supported; the interface allows returning null here.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace and Debug both map to log4net's Debug level; None and any unknown value count as
        /// disabled.
        /// </summary>
        public bool IsEnabled(LogLevel level) => level switch
        {
            LogLevel.Trace or LogLevel.Debug => log.IsDebugEnabled,
            LogLevel.Information => log.IsInfoEnabled,
            LogLevel.Warning => log.IsWarnEnabled,
            LogLevel.Error => log.IsErrorEnabled,
            LogLevel.Critical => log.IsFatalEnabled,
            _ => false,
        };

        public void Log<TState>(
            LogLevel level,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Checking first means the formatter is never called for a disabled level; eventId is
            // not written.
            if (!IsEnabled(level)) return;
            var message = formatter(state, exception);
            switch (level)
            {
                case LogLevel.Trace: case LogLevel.Debug: log.Debug(message, exception); break;
                case LogLevel.Information: log.Info(message, exception); break;
                case LogLevel.Warning: log.Warn(message, exception); break;
                case LogLevel.Error: log.Error(message, exception); break;
                case LogLevel.Critical: log.Fatal(message, exception); break;
            }
        }
    }
}
