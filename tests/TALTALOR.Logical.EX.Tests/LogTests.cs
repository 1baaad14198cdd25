/*
 * Checks the file log: with DevCheckpoint and Perf disabled, the first line is still the timed
 * DevCheckpoint entry of service registration, while the PrepareLoad entry and all Perf lines are
 * left out.
 */
using System.IO;
using Xunit;

namespace TALTALOR.Logical.EX.Tests
{
    public class LogTests : ExchangeTest
    {
        [Fact]
        public void Log_WritesTimedLines_AndSkipsDisabledCategoriesOnlyWhenAsked()
        {
            string file = Path.Combine(Path.GetTempPath(), "TALTALOR.Logical.EX.Tests.log");
            // Deleting first lets ^ anchor on this run's first line.
            File.Delete(file);
            Build("File=" + file, "Disabled=DevCheckpoint, Perf");

            Run("WaferExchange", "PrepareLoad");

            string log = File.ReadAllText(file);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[DevCheckpoint\] WaferExchange: RegisterNotificationServiceServices --->>>", log);
            Assert.DoesNotContain("PrepareLoad --->>>", log);
            Assert.DoesNotContain("[Perf]", log);
        }
    }
}
