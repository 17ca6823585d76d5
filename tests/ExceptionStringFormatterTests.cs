/*
 * Checks that ExceptionStringFormatter.Format lists a chain of exceptions innermost first and
 * keeps each exception's Data entries and extra properties under its own entry. The inner
 * exception is really thrown, so it carries a stack trace naming ThrowInner, and the outer one
 * holds it as InnerException.
 */
using System;
using SqlPulse.ExceptionBeautifier;
using Xunit;

namespace SqlPulse.Tests
{
    public class ExceptionStringFormatterTests
    {
        private static void ThrowInner()
        {
            var inner = new ArgumentException("Server name is empty.", "serverName");
            inner.Data["where"] = "inner";
            throw inner;
        }

        [Fact]
        public void FormatPrintsInnermostFirstEachWithItsOwnDataAndProperties()
        {
            Exception outer = null;
            try
            {
                try { ThrowInner(); }
                catch (Exception e) { throw new InvalidOperationException("Connect failed.", e); }
            }
            catch (Exception e)
            {
                e.Data["where"] = "outer";
                outer = e;
            }

            string report = ExceptionStringFormatter.Format(outer);

            int innerAt = report.IndexOf("ArgumentException » Server name is empty.", StringComparison.Ordinal);
            int outerAt = report.IndexOf("InvalidOperationException » Connect failed.", StringComparison.Ordinal);
            // Passing the report as the message shows the whole text when the order check fails.
            Assert.True(innerAt >= 0 && outerAt > innerAt, report);
            // The inner entry runs from its heading up to the outer heading and the outer entry to
            // the end of the report, so each assertion below sees only one exception's lines.
            string innerEntry = report.Substring(innerAt, outerAt - innerAt);
            string outerEntry = report.Substring(outerAt);
            Assert.Contains("where: \"inner\"", innerEntry);
            Assert.DoesNotContain("where: \"outer\"", innerEntry);
            Assert.Contains("where: \"outer\"", outerEntry);
            Assert.Contains("ParamName: \"serverName\"", innerEntry);
            Assert.Contains("StackTrace:", innerEntry);
            Assert.Contains(nameof(ThrowInner), innerEntry);
        }
    }
}
