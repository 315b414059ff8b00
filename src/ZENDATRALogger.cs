using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using System.IO;
using System;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout
{
    /// <summary>
    /// Appends diagnostic lines to a file at the site root. Writing and clearing swallow every
    /// exception, so a logging failure never reaches the caller.
    /// </summary>
    public class ZENDATRALogger
    {
        private readonly Nop.Core.Infrastructure.INopFileProvider _fileProvider;
        private readonly string _logFilePath;
        private readonly bool _showDebugInfo;
        
        //System name para el nombre del archivo de log
        //si no se puede armar se usa PayMaestro
        private string _systemName;

        /// <summary>Constructor clase</summary>
        /// <param name="showDebugInfo">Indica si se debe mostrar info extra.</param>
        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;

            _systemName = PluginLog.SystemName;

            // The current SystemName has no hyphen, so the file is
            // ~/MasterCardHostedCheckout_Diagnostic.log.
            _systemName = _systemName.Replace("-", "");

            if (_systemName.Length == 0)
            {
                //quedó vacío
                _systemName = "PayMaestro";
            }

            //inicializamos el file provider
            _fileProvider = Nop.Core.Infrastructure.EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();

            //seteamos el archivo de log dependiendo del host
            _logFilePath = _fileProvider.MapPath("~/" + _systemName + "_Diagnostic.log");
        }

        /// <summary>
        /// Creates new log entry in log file.
        /// </summary>
        /// <param name="message">Message to log.</param>
        public async Task LogMessageAsync(string message)
        {
            try
            {
                //si no se muestra debug, regresamos
                if (!_showDebugInfo)
                {
                    // With debug off nothing is written and the size check is skipped.
                    return;
                }

                // Local time, with the message on the line after its timestamp.
                message = string.Format("{0} {1} {2}",
                    DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff"),
                    Environment.NewLine,
                    message);

                // Limit file to 10 MB.                 
                try
                {
                    // Se ignora (por si se está escribiendo el archivo...) el eliminar archivos de log demasiado grandes
                    if (_fileProvider.FileExists(_logFilePath) && _fileProvider.FileLength(_logFilePath) > 10 * 1024 * 1024)
                    {
                        // Past 10 MB (10,485,760 bytes) the whole file is deleted, so this entry
                        // starts a new file. A failed check or delete is ignored and the append
                        // still runs.
                        _fileProvider.DeleteFile(_logFilePath);
                    }
                }
                catch
                { }

                // Write to file.
                using (var fs = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // The file is opened sharing reads only, so a second writer at the same moment
                    // fails to open it and its entry is silently dropped.
                    using (var sw = new StreamWriter(fs))
                    {
                        await sw.WriteLineAsync(message);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears log file.
        /// </summary>
        public void ClearLogFile()
        {
            try
            {
                if (_fileProvider.FileExists(_logFilePath))
                {
                    _fileProvider.DeleteFile(_logFilePath);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Gets log file path.
        /// </summary>
        /// <returns>Log file path.</returns>
        public string GetLogFilePath()
        {
            return _logFilePath;
        }

        /// <summary>
        /// Returns log file's bytes.
        /// </summary>
        /// <returns>Log file bytes.</returns>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            // If file doesn't exist, return null.
            if (!_fileProvider.FileExists(this._logFilePath))
            {
                // Null rather than an empty array, both when no log exists and when reading fails.
                return null;
            }

            // Read log file bytes and return.
            try
            {
                return await _fileProvider.ReadAllBytesAsync(_logFilePath);
            }
            catch
            {
                return null;
            }
        }
    }
}
