/*
 * Sends four events of different levels through a Serilog logger that writes only to IikoSink,
 * then compares the front's log lines exactly.
 */
using System;
using Plugin.Extension;
using Serilog;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    public class LogSinkTests
    {
        [Fact]
        public void EachEventGoesToTheFrontsLogByItsLevel()
        {
            var front = World.LoadFront();
            var logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.IikoSink().CreateLogger();

            logger.Error(new InvalidOperationException("boom"), "Order {Number} failed", 7);
            logger.Error("Plain error");
            logger.Information("Hello {Name}", "BiT");
            logger.Debug("Debug line");

            // The exception follows a newline as its ToString. An unthrown exception prints only
            // its type and message, so a fresh one with the same message matches.
            Assert.Equal(new[]
            {
                "[ERROR] Order 7 failed" + Environment.NewLine + new InvalidOperationException("boom"),
                "[ERROR] Plain error",
                "[INFO] Hello \"BiT\"",
                "[WARN] Debug line"
            }, front.LogLines);
        }
    }
}
