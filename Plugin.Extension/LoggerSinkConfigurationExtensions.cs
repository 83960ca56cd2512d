/*
 * Adds a WriteTo extension so a Serilog configuration can route events into the host plugin log
 * through IikoSink.
 */
using Serilog;
using Serilog.Configuration;
using Plugin.Extension.LogEventSinks;

namespace Plugin.Extension
{
    public static class LoggerSinkConfigurationExtensions
    {
        /// <summary>
        /// formatProvider defaults to null and is handed unchanged to the sink for message
        /// rendering.
        /// </summary>
        public static LoggerConfiguration IikoSink(
            this LoggerSinkConfiguration loggerConfiguration,
            System.IFormatProvider formatProvider = null)
        {
            return loggerConfiguration.Sink(new IikoSink(formatProvider));
        }
    }
}
